using System.Globalization;
using Common;
using CUBE4265.Data;
using DORLERIA.Repositories;
using DORLERIA.Shell.Abstract;
using Security.Context;

namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// Sends a voucher request (Action: voucher-push, voucher-setup, voucher-inquiry) to the
    /// Repository, the default one when none is given, for ActorUserName, the user when none is
    /// given; the repository's answer fills the limits, purchases and ErrorMessage.
    /// </summary>
    public class RepositoryControlInstruction : InstructionBase
    {
        public string Action;

        public string ActorUserName;

        public IRepositoryLocator Repository;

        /// <summary>
        /// Bytes; blank is none.
        /// </summary>
        public string CapacityRequested;

        /// <summary>
        /// Parsed like CapacityRequested; blank is none.
        /// </summary>
        public string QuotaRequested;

        public string VoucherCode;

        public bool Verbose;

        public long CapacityLimit;

        public long QuotaLimit;

        public long CapacityPurchased;

        public long QuotaPurchased;

        public long VoucherID;

        public string ErrorMessage;

        public override async Task ExecuteAsync(IInstructionContext context)
        {
            // The default is stored back, so Repository names the one used once the call returns.
            Repository = Repository ?? context.GetRepository(null, true);
            ISecurityContext security = context.GetSecurity(null, false);
            // Security may be null here, and then ActorUserName stays as given, possibly null.
            ActorUserName = ActorUserName ?? security?.UserName;
            VoucherControl reply = await Repository.Control(security, Action, new VoucherControl
            {
                ActorUserName = ActorUserName,
                VoucherCode = VoucherCode,
                CapacityRequested = ParseAmount(CapacityRequested, nameof(CapacityRequested)),
                QuotaRequested = ParseAmount(QuotaRequested, nameof(QuotaRequested))
            });
            CapacityLimit = reply.CapacityLimit;
            QuotaLimit = reply.QuotaLimit;
            CapacityPurchased = reply.CapacityPurchased;
            QuotaPurchased = reply.QuotaPurchased;
            VoucherID = reply.VoucherID;
            ErrorMessage = reply.ErrorMessage;
            if (Verbose)
            {
                // When ErrorMessage is set, it replaces the figures in the printout.
                context.Print("M5313-01: " + Action + " " + Repository.Location + ": " + (ErrorMessage ?? "capacity limit " + CapacityLimit + ", quota limit " + QuotaLimit
                    + ", purchased capacity " + CapacityPurchased + ", quota " + QuotaPurchased + ", voucher " + VoucherID), LogSeverity.unspecified);
            }
        }

        /// <summary>
        /// Blank is sent as 0; otherwise a whole number in the invariant culture, e.g. " 1024 "
        /// gives 1024 and "-5" gives -5, while "1,024" or "1.5" throws.
        /// </summary>
        private static long ParseAmount(string text, string name)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }
            if (!long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
            {
                throw new ArgumentException("E5313-02: " + name + " " + text.Quote() + " is not a whole number.");
            }
            return value;
        }
    }
}
