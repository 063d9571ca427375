namespace Applications.Chat.Data;

/// <summary>
/// One user's permission: read, write, recipient or owner.
/// </summary>
public class AccessControlEntry
{
	public string UserName;
	public string Permission;
}
