namespace Applications.Chat.Data;

/// <summary>
/// Who may do what with an item: an entry per user.
/// </summary>
public class AccessControlCollection
{
	public List<AccessControlEntry> Entries = new();
}
