/*
 * Extends PublicationProperties with message fields: sender and recipients, intent, template,
 * disposition, conversation links, channel and an indicator list. Each of these fields carries a
 * ColumnDescriptor.
 */
using Common;

namespace Applications.Chat.Data;

public class MessageHeader: PublicationProperties
{
	[ColumnDescriptor("contact-view",true,Width ="7cm",HeaderStyle ="property")]
	public string Sender;
	/// <summary>
	/// RecipientSList is a single string, separate from the structured Recipients collection below.
	/// </summary>
	[ColumnDescriptor("contact-view")]
	public string RecipientSList;
	[ColumnDescriptor(null,true,Width ="7cm",HeaderStyle ="property")]
	public ContactReferenceCollection Recipients;
	[ColumnDescriptor]
	public string MessageIntent;
	[ColumnDescriptor]
	public string CollectionTemplate; // message | email
	[ColumnDescriptor]
	public string MessageDisposition;
	/// <summary>
	/// ConversationRoot and InResponseTo both use the uri-info format.
	/// </summary>
	[ColumnDescriptor("uri-info")]
	public string ConversationRoot;
	[ColumnDescriptor("uri-info")]
	public string InResponseTo;
	[ColumnDescriptor]
	public string ForwardedFrom;
	[ColumnDescriptor(IsHidden =true)]
	public string RowCssClass;
	[ColumnDescriptor]
	public string ChannelID;
	[ColumnDescriptor("message-indicators",true,HeaderStyle ="header",Width ="2cm",CellOffset = -16)]
	public List<string> Indicators; // received, unread, answered, forwarded, rejected, cancelled...
}
