/*
 * Record source of unit descriptors; GetRecords returns the Kinds list itself, or null if unset.
 */
using System.Collections.Generic;
using CFS.Commands;

namespace Applications.Chat.Data.Wallet
{
    public class VoucherUnitCollection : RecordSource<VoucherUnitDescriptor>
    {
        public List<VoucherUnitDescriptor> Kinds;
        public override IEnumerable<object> GetRecords()
        {
            return Kinds;
        }
    }
}
