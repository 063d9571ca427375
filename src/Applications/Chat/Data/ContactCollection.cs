/*
 * Exposes the Records list of contacts as its records, unchanged.
 */
using CFS.Commands;

namespace Applications.Chat.Data;

public class ContactCollection: RecordSource<ContactRecord>
{
	public List<ContactRecord> Records;

	public override IEnumerable<object> GetRecords()
	{
		return Records;
	}
}
