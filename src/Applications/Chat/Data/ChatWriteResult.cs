/*
 * Reports where a chat write landed and the names and identifiers it produced.
 */
namespace Applications.Chat.Data;

public class ChatWriteResult
{
	public string Destination;
	public string PublicationIdentifier;
	public string NameGenerated;
	public string NameInserted;
	public string WorkspaceURI;
}
