/*
 * Record source of transfer reports. GetRecords returns the Reports list itself, so a null list
 * comes back as null.
 */
using System.Collections;
using System.Collections.Generic;
using CFS.Commands;
using CFS.Commands.Database.Parameters;

namespace Applications.Chat.Data.Wallet
{
    public class WalletReportCollection : RecordSource<WalletTransferReport>
    {
        public List<WalletTransferReport> Reports;
        public override IEnumerable<object> GetRecords()
        {
            return Reports;
        }
    }
}
