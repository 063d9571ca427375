/*
 * Exposes the Items list of file properties as its records.
 */
using CFS.Commands;

namespace Applications.Chat.Data;

public class PropertiesResult: RecordSource<FileProperties>
{
	public List<FileProperties> Items;

	public override IEnumerable<object> GetRecords()
	{
		return Items;
	}
}
