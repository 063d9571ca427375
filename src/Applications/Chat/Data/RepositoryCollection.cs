/*
 * Lists repository connection statuses with actions. GetRecords returns Status, not Actions.
 */
using CFS.Commands;

namespace Applications.Chat.Data;

public class RepositoryCollection: RecordSource<RepositoryConnectionStatus>
{
	public List<object> Actions;
	public List<RepositoryConnectionStatus> Status;

	public override IEnumerable<object> GetRecords()
	{
		return Status;
	}
}
