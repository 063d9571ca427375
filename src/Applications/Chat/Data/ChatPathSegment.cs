/*
 * Describes one path segment by its name, display name, icon and URI.
 */
namespace Applications.Chat.Data;

public class ChatPathSegment
{
	public string Name;
	public string DisplayName;
	public string IconRID;
	public string URI;
}
