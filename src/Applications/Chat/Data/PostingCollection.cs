/*
 * Exposes the Items list of postings as its records.
 */
using CFS.Commands;

namespace Applications.Chat.Data;

public class PostingCollection: RecordSource<PostingRecord>
{
	public List<PostingRecord> Items;

	public override IEnumerable<object> GetRecords()
	{
		return Items;
	}
}
