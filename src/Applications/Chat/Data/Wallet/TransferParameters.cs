/*
 * Transfer inputs; ExpirationDate is DateTime.MinValue when not set.
 */
using System;

namespace Applications.Chat.Data.Wallet
{
    public class TransferParameters
    {
        public VoucherAmount Amount;
        public string ReferenceText;
        public string ReferenceURI;
        public DateTime ExpirationDate;
        public string SenderQN;
    }
}
