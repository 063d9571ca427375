/*
 * Groups path segments with an icon and two navigation switches.
 */
namespace Applications.Chat.Data;

public class ChatPathSegmentList
{
	public List<ChatPathSegment> Segments;
	public string IconRID;
	public bool DisableNavigation;
	public bool EnableChildSelector;
}
