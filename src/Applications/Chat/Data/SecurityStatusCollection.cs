/*
 * Wraps SecurityStatusResult items. GetRecords returns the Results list reference itself, without
 * copying it, and returns null when it is unset.
 */
using System.Collections;
using System.Collections.Generic;
using DORLERIA.Security.Data;
using CFS.Commands;
using Common;

namespace Applications.Chat.Data
{
    public class SecurityStatusCollection : RecordSource<SecurityStatusResult>
    {
        public List<SecurityStatusResult> Results;

        public override IEnumerable<object> GetRecords()
        {
            return Results;
        }
    }
}
