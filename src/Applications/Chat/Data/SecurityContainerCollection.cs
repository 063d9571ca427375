/*
 * Record source whose GetRecords returns the Containers list as is, so callers get null when
 * Containers was never assigned.
 */
using System.Collections;
using System.Collections.Generic;
using DORLERIA.Security.Data;
using CFS.Commands;
using Common;

namespace Applications.Chat.Data
{
    public class SecurityContainerCollection : RecordSource<SecurityContainerResult>
    {
        public List<SecurityContainerResult> Containers;

        public override IEnumerable<object> GetRecords()
        {
            return Containers;
        }
    }
}
