/*
 * Status record that nests a ReceiveDecodeResult and a list of AccountInfo objects beside its own
 * amount and reference strings.
 */
using System.Collections.Generic;

namespace Applications.Chat.Data.Wallet
{
    public class ReceiveStatus
    {
        public string AccountURI;
        public VoucherAmount TransactionAmount;
        public string TransferText;
        public string ReferenceText;
        public string ReferenceURI;
        public ReceiveDecodeResult DecodeResult;
        public List<AccountInfo> Accounts;
    }
}
