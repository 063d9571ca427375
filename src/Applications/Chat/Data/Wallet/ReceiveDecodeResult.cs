/*
 * Result record with two bool flags that default to false and an Exception-typed Error field that
 * stays null when unset.
 */
using System;

namespace Applications.Chat.Data.Wallet
{
    public class ReceiveDecodeResult
    {
        public bool CanReceive;
        public bool WasConsumed;
        public VoucherAmount TransactionAmount;
        public string ReferenceText;
        public string ReferenceURI;
        public string SchemeURI;
        public Exception Error;
    }
}
