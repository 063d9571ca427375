/*
 * Query inputs: a path, keyword and kind lists, plus filtering and pagination parameter objects,
 * all null unless set.
 */
using System;
using System.Collections.Generic;
using CFS.Commands.Database.Parameters;

namespace Applications.Chat.Data
{
    public class WorkspaceBucketQuery
    {
        public String Path;
        public List<String> Keywords;
        public List<String> Kinds;

        public RecordSetFilteringParameters Filtering;
        public RecordSetPaginationParameters Pagination;
    }
}
