namespace Applications.Chat.Data;

/// <summary>
/// Command asking to apply a manifest template at a logical path; LogicalPath is either "this" or a
/// slash-separated path.
/// </summary>
public class ChatManifestCommand : Abstract.ChatCommand
{
	public string Action; // apply
	public string Template; // "mount", "credential-transfer"
	public string LogicalPath; // "this" or separated by slashes
	public string CollectionURI;
	public object Argument;
	public string CountryCode;
	public string Avatar;
	public AccessControlCollection AccessControl;
	public bool WantDescriptor;
}
