namespace CUBE4265.Data
{
    /// <summary>
    /// A voucher request to a repository and its answer: what was asked for, what the voucher
    /// still allows and what was bought.
    /// </summary>
    public class VoucherControl
    {
        public string ActorUserName;

        public string VoucherCode;

        public string ErrorMessage;

        public long CapacityRequested;

        public long QuotaRequested;

        public long CapacityLimit;

        public long QuotaLimit;

        public long CapacityPurchased;

        public long QuotaPurchased;

        public long VoucherID;
    }
}
