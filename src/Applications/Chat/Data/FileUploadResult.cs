/*
 * Describes one uploaded file by its workspace URI, embedding template, name, description and
 * icon.
 */
namespace Applications.Chat.Data;

public class FileUploadResult
{
	public string WorkspaceURI;
	public string EmbeddingTemplate;
	public string DisplayName;
	public string Description;
	public string IconRID;
}
