/*
 * Describes where a publication is recorded: its time, repository URI, anchor key and content key.
 * Each of these fields carries a ColumnDescriptor.
 */
using Common;

namespace Applications.Chat.Data;

public class PublicationStatus
{
	[ColumnDescriptor("datetime-minutes",true,Width ="4cm")]
	public string PublicationTimeRT;
	[ColumnDescriptor("repository-uri",true,Width ="5cm")]
	public string RepositoryURI;
	[ColumnDescriptor("uri",true,Width ="6cm")]
	public string AnchorKey20;
	[ColumnDescriptor]
	public string ContentKey20;
}
