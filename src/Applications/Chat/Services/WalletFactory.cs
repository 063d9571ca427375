using DORLERIA;
using DORLERIA.Collections;
using DORLERIA.Common;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using Applications.Chat.Diagnostics;
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
#nullable enable

namespace Applications.Chat.Services
{
    //    190             -   module database support.
    public static class WalletFactory
    {
        public static IEnumerable<string> /*WellKnowSchemes1 M5106-13: list of schemes.*/WellKnownSchemes/*^WellKnowSchemes1*/ => /*nownSchemes1*/ new[] { MibeViaScheme };
        /// <summary>
        /// Parsed once at type initialization and shared by every wallet call.
        /// </summary>
        public static readonly string[] AccountsPath = PathBuilder.Parse/*R5169-20 by DORLERIA.LIB 2024-11-18*/("@/accounts"/*PM.Path R5140-14 Var1/Accounts*/).ToArray();
        public const string MibeViaScheme = /*ws1 M8094-32: URL scheme for wallet site.*/ "https://coin-wallet.example/"/*^ws1*/;
        public static bool Verbose = ClassTrace.IsTraceEnabled(typeof(WalletManagerVerboseTraceFlag));
        private static void Trace/*M5109-11 cf {c66951086}+05*/ (bool /*T1*/ condition, string /*a!T2 M8478-25: log message.*/ message
            , params object[] /*D2*/ data)
        {
            if (condition) Log.CreateDebug().WithHeader("[{0,-30}] {1}", "WalletFactory", message)
                .WithData(data).Submit();
        }//^Trace.
        /// <summary>
        /// The inventory collection is opened with true; a null result means it is unavailable, and
        /// no wallet is created.
        /// </summary>
        private static WalletManager CreateWalletManager(ICollectionManager collections)
        { //R5165-36: removed async.
          //  Ensure inventory available.
            if (collections.OpenCollection/*00 by DORLERIA.LIB 2025-05-02*/(AccountsPath, true)
                == null)
            {   // M8477-05: write-time error when inventory is unavailable.
                throw new InvalidOperationException(
                      "E5088-06: inventory unavailable, wallet not created.");
            }//^if!inventory.
            WalletManager result = /*wm1 M5108-20: wallet manager.*/ new WalletManager(collections, AccountsPath/*^wa1*/)/*^wm1*/;
            Trace(Verbose, "M4589-08: wallet [" + result /*wm1 M5108-21.1322.1422.23 [on.write]*/ + "] created in " + AccountsPath.ToPath()/*fpath1*/.Quote() + "."/*^wa1, method.*/);
            return result;
        }//^CreateWalletManager.

        /*a!G1 M4589-29: Get wallet manager of workspace.*/
        public static WalletManager GetWalletManager(ICollectionManager collections)
        {
            WalletManager result;
            if (collections is IWorkspaceServices workspace)
            {
                // The factory ignores its argument and captures collections instead.
                result = workspace.GetExtension(_ => CreateWalletManager(collections));
            }
            else
            {
                // Only collection managers that are also workspace services can hold a wallet.
                throw new NotSupportedException("E5094-10: workspace service not supported.");
            }//^if!IWorkspaceServices.
            return result;
        }//^GetWalletManager1.

        /*a!Inst1 M4589-05: install wallet services in workspace.*/
        public static async Task Install(DORLERIAWorkspace workspace)
        {
            // A null workspace is treated the same as an unavailable inventory.
            if (!(workspace?.IsInventoryAvailable ?? false))
            {
                throw new InvalidOperationException("E4589-05: inventory unavailable.");
            }//?
            // At most two passes. On the first pass, a missing accounts entry creates the
            // directory and retries. The filter catches only on the first pass, so a second
            // FileNotFoundException propagates to the caller. Any successful lookup ends the loop.
            int retry = 0;
            while (retry < 2) //  Try to access accounts manifest entry.
            { 
                bool trycreate = false;
                try
                {
                    /*a!accentry1 M4589-04: get accounts container.*/
                    await workspace!.ManifestCache.GetEntry
                        /*R5169-16 by DORLERIA.LIB 2024-11-18*/(AccountsPath);
                }
                catch (FileNotFoundException) when (retry == 0)
                {
                    trycreate = true;
                } //^"using-!accentry1".
                // Create accounts container directory.
                if (trycreate) FileSystemOperations
                        .CreateDirectory(workspace, /*R5128-04, R5169-18 by DORLERIA.LIB 2024-11-18*/AccountsPath.ToPath());
                else break;
                // Retry to ensure directory has actually been created.
                retry++;
            }//^try.
        }//^Install1.
    }//^WalletFactory.
}//^Applications.Chat.Services.
