/*
 * Coin status with a TransferDisposition, a timestamp and a list of WalletTransferReport items,
 * null until set.
 */
using System;
using System.Collections.Generic;

namespace Applications.Chat.Data.Wallet
{
    public class TransferInquiryResult
    {
        public string Coin;
        public TransferDisposition Disposition;
        public DateTime Timestamp;
        public List<WalletTransferReport> Reports;
    }
}
