/*
 * Pairs a unit string with a header RID string.
 */
namespace Applications.Chat.Data.Wallet
{
    public class VoucherUnitDescriptor
    {
        public string Unit;
        public string HeaderRID;
    }
}
