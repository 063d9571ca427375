/*
 * Page of history records plus account info. GetRecords returns only Records, while TotalCount is
 * a separate int that defaults to 0.
 */
using System.Collections.Generic;
using CFS.Commands;

namespace Applications.Chat.Data.Wallet
{
    public class AccountHistoryCollection : RecordSource<AccountHistoryRecord>
    {
        public AccountInfo Info;
        public List<AccountHistoryRecord> Records;
        public int TotalCount;
        public override IEnumerable<object> GetRecords()
        {
            return Records;
        }
    }
}
