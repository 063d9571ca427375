using Applications.Chat.Data.Abstract;

namespace Applications.Chat.Data;

/// <summary>
/// One manifest entry; the type of Content depends on ResultKind, and Priority sorts in increasing
/// order.
/// </summary>
public class ManifestResult
{
	public string URI;
	public string ResultKind;					// message, survey-instance, workspace
	public object Content;						// Message, Workspace, survey Instance
	public string ContentType;					// MIME type of content
	public int Priority;						// Increasing order
	public List<string> RenderingTemplates;
	public List<string> Keywords;
	public List<PublicationTemplate> PublicationOptions;
	public bool CanModify;
	public bool IsOwner;
	public bool IsWritable;
	public string MountPathProposed;
	public string CollectionURI;
	public string CollectionTemplate;
}
