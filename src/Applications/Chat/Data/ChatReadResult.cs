/*
 * Returns the outcome of a chat read: a base item and its child Items, the path, paging,
 * participants, references and attachments. Several fields are tagged with ColumnDescriptor
 * attributes. GetRecords exposes Items as the record sequence, so enumeration sees exactly that
 * list.
 */
using DORLERIA.Publications.Data;
using CFS.Commands;
using CFS.Commands.Database.Results;
using Common;

namespace Applications.Chat.Data;

public class ChatReadResult: RecordSource<ChatItemData>
{
	[ColumnDescriptor]
	public ChatItemData BaseItem;
	[ColumnDescriptor]
	public string BaseURI;
	[ColumnDescriptor("manifest-kind",true)]
	public string CollectionTemplate;
	[ColumnDescriptor("uri-info",true)]
	public string CollectionURI;
	public List<ChatItemData> Items;
	[ColumnDescriptor]
	public string ManifestKind; // mamisc, mamulti, masingle
	public string MessageIntent;
	public ChatPathSegmentList Path;
	public RecordSetPaginationResult Pagination;
	[ColumnDescriptor("participant-collection",true)]
	public List<ContactReferenceCollection> Participants;
	[ColumnDescriptor("uri-info",true)]
	public string PublicationIdentifier;
	[ColumnDescriptor("shortdatetime",true,Justify = "right",Width ="70px")]
	public string PublicationTimeRT;
	[ColumnDescriptor("chat-item-author",true)]
	public string Author;
	[ColumnDescriptor("references-list",true)]
	public List<PublicationReference> References;
	public List<ChatAttachmentResult> Attachments; // main rendering only

	/// <summary>
	/// Returns the Items list itself, not a copy. It is null when Items was never assigned.
	/// </summary>
	public override IEnumerable<object> GetRecords()
	{
		return Items;
	}
}
