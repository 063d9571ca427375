/*
 * Exposes the Items list of repository advertisements as its records.
 */
using CFS.Commands;

namespace Applications.Chat.Data;

public class RepositoryAdvertisementCollection: RecordSource<RepositoryAdvertisement>
{
	public List<RepositoryAdvertisement> Items;

	public override IEnumerable<object> GetRecords()
	{
		return Items;
	}
}
