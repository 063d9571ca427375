/*
 * Describes one publisher location, together with an actions toolstrip column.
 */
using Common;

namespace Applications.Chat.Data;

public class PublisherStatus
{
	[ColumnDescriptor("actions-toolstrip",true,HeaderStyle ="header",Width ="20px",CellOffset = -8)]
	public List<object> Actions;
	[ColumnDescriptor("repository-uri",true,Width ="5cm")]
	public string Location;
}
