/*
 * Exposes the Keywords list as its records, returning the list itself.
 */
using Applications.Chat.Data.Abstract;
using CFS.Commands;

namespace Applications.Chat.Data;

public class KeywordInfoCollection: RecordSource<KeywordInfo>
{
	public List<KeywordInfo> Keywords;

	public override IEnumerable<object> GetRecords()
	{
		return Keywords;
	}
}
