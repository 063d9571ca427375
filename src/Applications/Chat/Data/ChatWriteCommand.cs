/*
 * Describes a chat write request: content and a display name for a logical path. It adds access
 * control, attachments, references, keywords, posting permissions and an optional item to comment
 * on.
 */
using DORLERIA.Publications.Data;

namespace Applications.Chat.Data;

public class ChatWriteCommand : Abstract.ChatCommand
{
	public AccessControlCollection AccessControl;
	public string Action;
	public string Argument;
	public List<object> Attachments;
	public string CommentOnURI;
	public string Content;
	public string DisplayName;
	public string LogicalPath;
	public string Keywords;
	public string MessageDisposition;
	public string MessageIntent;
	public List<PublicationReference> References;
	public List<string> PostingPermissions;
	public UriCollection URIs;
}
