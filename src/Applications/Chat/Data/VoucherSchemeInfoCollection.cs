/*
 * Stores its list in an auto-property rather than a field. GetRecords returns that list, or null
 * when it is unset.
 */
using System.Collections.Generic;
using CFS.Commands;

namespace Applications.Chat.Data
{
    public class VoucherSchemeInfoCollection : RecordSource<VoucherSchemeInfo>
    {
        public List<VoucherSchemeInfo> Schemes { get; set; }

        public override IEnumerable<object> GetRecords()
        {
            return Schemes;
        }
    }
}
