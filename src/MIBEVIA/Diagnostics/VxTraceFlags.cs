/*
 * Declares empty marker classes used as trace switches, which the code passes by type to
 * ClassTrace.IsTraceEnabled; subclassing groups each family of flags under a root class.
 */
using Common;

namespace MIBEVIA.Diagnostics
    {
    /// <summary>
    /// Root of the account book flags below; it declares nothing and serves only as a type.
    /// </summary>
    public class MibeViaTraceFlag { }

    /// <summary>
    /// The three classes after this one derive from AccountBookTraceFlag, making them a second
    /// level under MibeViaTraceFlag.
    /// </summary>
    public class AccountBookTraceFlag : MibeViaTraceFlag { }
    public class AccountBookStateTraceFlag : AccountBookTraceFlag { }
    public class AccountBookBlocksTraceFlag : AccountBookTraceFlag { }
    public class AccountBookVerboseTraceFlag : AccountBookTraceFlag { }
    /// <summary>
    /// Account, client node, service context, service node, scheme manager, signature and wallet
    /// flags have their own roots, not MibeViaTraceFlag.
    /// </summary>
    public class VxAccountTraceFlag { }
    public class VxAccountEventsTraceFlag : VxAccountTraceFlag { }
    public class VxAccountSigningTraceFlag : VxAccountTraceFlag { }
    public class VxAccountVerboseTraceFlag : VxAccountTraceFlag { }
    public class VxClientNodeTraceFlag { }
    public class VxClientNodeEventsTraceFlag : VxClientNodeTraceFlag { }
    public class VxClientNodeStateTraceFlag : VxClientNodeTraceFlag { }
    public class VxClientNodeIOTraceFlag : VxClientNodeTraceFlag { }
    public class VxClientNodeWarningsTraceFlag : VxClientNodeTraceFlag { }
    /// <summary>
    /// Though named for client services and proxies, this flag and the next derive from the client
    /// node root VxClientNodeTraceFlag.
    /// </summary>
    public class VxClientServiceTraceFlag : VxClientNodeTraceFlag { }
    public class VxClientProxyEventsTraceFlag : VxClientNodeTraceFlag { }
    public class VxServiceContextTraceFlag { }
    public class VxServiceNodeTraceFlag { }
    /// <summary>
    /// The IO, events and message flags are all subclasses of VxServiceNodeTraceFlag.
    /// </summary>
    public class VxServiceIOTraceFlag : VxServiceNodeTraceFlag { }
    public class VxServiceEventsTraceFlag : VxServiceNodeTraceFlag { }
    public class VxServiceMessageTraceFlag : VxServiceNodeTraceFlag { }
    public class VxSchemeManagerTraceFlag { }
    public class VxSchemeManagerVerboseTraceFlag : VxSchemeManagerTraceFlag { }
    public class VxSchemeManagerEventsTraceFlag : VxSchemeManagerTraceFlag { }
    public class VxSignatureTraceFlag { }
    public class VxSignatureVerboseTraceFlag : VxSignatureTraceFlag { }
    public class VxSignatureComputeTraceFlag : VxSignatureTraceFlag { }
    public class VxSignatureVerifyTraceFlag : VxSignatureTraceFlag { }
    public class VxShellWalletTraceFlag { }
    }
