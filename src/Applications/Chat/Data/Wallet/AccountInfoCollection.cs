/*
 * Record source whose GetRecords returns the Infos list itself, or null when unset.
 */
using System.Collections.Generic;
using CFS.Commands;

namespace Applications.Chat.Data.Wallet
{
    public class AccountInfoCollection : RecordSource<AccountInfo>
    {
        public List<AccountInfo> Infos;
        public override IEnumerable<object> GetRecords()
        {
            return Infos;
        }
    }
}
