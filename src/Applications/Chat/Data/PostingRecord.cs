/*
 * Holds only a workspace URI for a posting.
 */
namespace Applications.Chat.Data;

public class PostingRecord
{
	public string WorkspaceURI;
}
