/*
 * Exposes the Items list of publisher statuses as its records.
 */
using CFS.Commands;

namespace Applications.Chat.Data;

public class PublisherStatusCollection: RecordSource<PublisherStatus>
{
	public List<PublisherStatus> Items;

	public override IEnumerable<object> GetRecords()
	{
		return Items;
	}
}
