/*
 * Pairs a VoucherAmount with an AccountInfo, both references, with no logic.
 */
namespace Applications.Chat.Data.Wallet
{
    public class ReceiveResult
    {
        public VoucherAmount Amount;
        public AccountInfo Info;
    }
}
