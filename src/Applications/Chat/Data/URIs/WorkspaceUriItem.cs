/*
 * UriItem subclass that adds nothing beyond the inherited URI string.
 */
namespace Applications.Chat.Data.URIs
{
    public class WorkspaceUriItem : UriItem
    {
    }
}
