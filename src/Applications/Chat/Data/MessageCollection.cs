/*
 * Lists message headers along with actions and a total count. GetRecords returns only Messages.
 */
using CFS.Commands;

namespace Applications.Chat.Data;

public class MessageCollection: RecordSource<MessageHeader>
{
	public List<object> Actions;
	public List<MessageHeader> Messages;
	public int TotalCount;

	public override IEnumerable<object> GetRecords()
	{
		return Messages;
	}
}
