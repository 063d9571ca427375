/*
 * Exposes the Publications list as its records, which is null if it was never set.
 */
using CFS.Commands;

namespace Applications.Chat.Data;

public class PublicationStatusCollection: RecordSource<PublicationStatus>
{
	public List<PublicationStatus> Publications;

	public override IEnumerable<object> GetRecords()
	{
		return Publications;
	}
}
