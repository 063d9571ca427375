/*
 * Status record with no attributes or logic. It nests a TransferResult, an AccountInfo and a
 * WalletReportCollection of forwards, each null until assigned, and holds Actions as an untyped
 * list.
 */
using System;
using System.Collections.Generic;

namespace Applications.Chat.Data.Wallet
{
    public class TransferStatus
    {
        public List<object> Actions;
        public string AccountLabel;
        public TransferDisposition Disposition;
        public DateTime ExpirationDate;
        public WalletReportCollection Forwards;
        public string SchemeHeaderRID;
        public string ReferenceText;
        public string ReferenceURI;
        public VoucherAmount TransactionAmount;
        public TransferResult Transfer;
        public AccountInfo Info;
    }
}
