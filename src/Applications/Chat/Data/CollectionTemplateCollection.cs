/*
 * Exposes the Templates list as its records. GetRecords returns the list itself, or null if it is
 * unset.
 */
using CFS.Commands;

namespace Applications.Chat.Data;

public class CollectionTemplateCollection: RecordSource<CollectionTemplateDescriptor>
{
	public List<CollectionTemplateDescriptor> Templates;

	public override IEnumerable<object> GetRecords()
	{
		return Templates;
	}
}
