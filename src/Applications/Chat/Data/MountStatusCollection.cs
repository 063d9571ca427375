/*
 * Lists mount status records with actions. GetRecords returns the Records list itself.
 */
using CFS.Commands;

namespace Applications.Chat.Data;

public class MountStatusCollection: RecordSource<MountStatusRecord>
{
	public List<object> Actions;
	public List<MountStatusRecord> Records;

	public override IEnumerable<object> GetRecords()
	{
		return Records;
	}
}
