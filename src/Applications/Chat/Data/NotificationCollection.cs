/*
 * Exposes the Indications list as its records, returning the list itself.
 */
using CFS.Commands;

namespace Applications.Chat.Data;

public class NotificationCollection: RecordSource<NotificationIndication>
{
	public List<NotificationIndication> Indications;

	public override IEnumerable<object> GetRecords()
	{
		return Indications;
	}
}
