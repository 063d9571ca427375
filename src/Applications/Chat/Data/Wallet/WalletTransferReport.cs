/*
 * Forward report row. Coin and Kind have no ColumnDescriptor, while Recipient uses "contact-view"
 * and Timestamp uses "datetime-minutes", the same descriptor string as TransactionTime in
 * AccountHistoryRecord.
 */
using System;
using Applications.Chat.Data.Wallet.Abstract;
using Common;

namespace Applications.Chat.Data.Wallet
{
    public class WalletTransferReport : WalletTransferForwardReport
    {
        public string Coin;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public string DestinationAccountURI;
        public string Kind;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public string PublicationIdentifier;
        [ColumnDescriptor("contact-view", true, null, false, false, null)]
        public string Recipient;
        [ColumnDescriptor("datetime-minutes", true, null, false, false, null)]
        public DateTime Timestamp;
    }
}
