/*
 * Record source of service descriptors. GetRecords exposes the Entries list directly and returns
 * null if it is unset.
 */
using System.Collections.Generic;
using DORLERIA.Publications.Data;
using CFS.Commands;
using Common;

namespace Applications.Chat.Data
{
    public class ServiceCollection : RecordSource<ServiceDescriptor>
    {
        public List<ServiceDescriptor> Entries;

        public override IEnumerable<object> GetRecords()
        {
            return Entries;
        }
    }
}
