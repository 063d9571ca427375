/*
 * Record source over search results. GetRecords hands back the Results list itself, or null if
 * unset, and leaves Repositories out.
 */
using System.Collections;
using System.Collections.Generic;
using CFS.Commands;
using Common;

namespace Applications.Chat.Data
{
    public class SearchResultCollection : RecordSource<SearchResult>
    {
        public RepositoryList Repositories;
        public List<SearchResult> Results;

        public override IEnumerable<object> GetRecords()
        {
            return Results;
        }
    }
}
