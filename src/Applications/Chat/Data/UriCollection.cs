/*
 * Record source of URI items. WithURI creates the list on first use, appends a new RepositoryUri
 * on every call with duplicates included, and returns this so calls chain.
 */
using System.Collections;
using System.Collections.Generic;
using Applications.Chat.Data.URIs;
using CFS.Commands;
using Common;

namespace Applications.Chat.Data
{
    public class UriCollection : RecordSource<UriItem>
    {
        public List<UriItem> Items;

        public override IEnumerable<object> GetRecords()
        {
            return Items;
        }
        public UriCollection WithURI(string uri)
        {
            Items = Items ?? new List<UriItem>();
            Items.Add(new RepositoryUri { URI = uri });
            return this;
        }
    }
}
