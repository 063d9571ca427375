/*
 * Row record for one wallet account history entry, built only of public fields with
 * ColumnDescriptor attributes. Every field carries the attribute. Reference fields stay null,
 * bools false, Sequence 0 and TransactionTime DateTime.MinValue until set.
 */
using System;
using System.Collections.Generic;
using Common;

namespace Applications.Chat.Data.Wallet
{
    public class AccountHistoryRecord
    {
        [ColumnDescriptor("actions", true, null, false, false, "20px", -100, null, null, "header")]
        public List<object> Actions;
        [ColumnDescriptor(null, true, "right", false, false, "12mm", 0, null, null, "header")]
        public Int64 Sequence;
        /// <summary>
        /// BlockKey alone uses the "hex-string" descriptor, with the second argument false.
        /// </summary>
        [ColumnDescriptor("hex-string", false, null, false, false, null)]
        public string BlockKey;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public bool IsReceive;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public bool IsTransfer;
        /// <summary>
        /// RecordType and the following RecordTypeRID are separate strings. Only the RID field uses
        /// the "text-resource" descriptor, as CoinStatusRID also does.
        /// </summary>
        [ColumnDescriptor(null, false, null, false, false, null)]
        public string RecordType;
        [ColumnDescriptor("text-resource", true, null, false, false, "30mm")]
        public string RecordTypeRID;
        [ColumnDescriptor(null, true, null, false, false, null)]
        public string ReferenceText;

        [ColumnDescriptor("uri-info", false, null, false, false, null)]
        public string ReferenceURI;

        /// <summary>
        /// A VoucherAmount object holding amount text plus unit; it is the only field using
        /// "amount-right", with "x-right" as the third argument.
        /// </summary>
        [ColumnDescriptor("amount-right", true, "x-right", false, false, "25mm", 0, null, null, "header")]
        public VoucherAmount TransactionAmount;
        [ColumnDescriptor("datetime-minutes", true, null, false, false, "30mm")]
        public DateTime TransactionTime;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public string VoucherUnit;
        /// <summary>
        /// AccountURI is the only field here whose fourth attribute argument is true.
        /// </summary>
        [ColumnDescriptor("uri-info", false, null, true, false, null)]
        public string AccountURI;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public TransferResult Transfer;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public string Coin;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public TransferDisposition CoinDisposition;
        [ColumnDescriptor("text-resource", true, null, false, false, null)]
        public string CoinStatusRID;
    }
}
