/*
 * Record source typed on the abstract DashboardBucket, so Items can mix any bucket subclasses.
 * GetRecords returns that list, or null.
 */
using System.Collections;
using System.Collections.Generic;
using CFS.Commands;
using CFS.Commands.Database.Parameters;

namespace Applications.Chat.Data
{
    public class WorkspaceBucketCollection : RecordSource<Abstract.DashboardBucket>
    {
        public List<Abstract.DashboardBucket> Items;

        public override IEnumerable<object> GetRecords()
        {
            return Items;
        }
    }
}
