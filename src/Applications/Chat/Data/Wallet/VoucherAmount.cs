
/*
 * An amount kept as text together with its unit string, not as a number.
 */
namespace Applications.Chat.Data.Wallet
{
    public class VoucherAmount
    {
        public string AmountText;
        public string Unit;
    }
}
