using Applications.Chat.Data.Abstract;

namespace Applications.Chat.Data;

/// <summary>
/// Mount request; MountPath has no leading slash, and Location is the repository root or Me.
/// </summary>
public class MountCommand: ChatCommand
{
	public string Action;
	public string Actor;
	public string CollectionURI; // collection imported from external repository
	public bool CreateIf;
	public bool MakePersistent;
	public string MountPath; // without leading /
	public string Location; // root of repository or Me (part of the mount entry)
}
