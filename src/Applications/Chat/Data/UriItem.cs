/*
 * Abstract base holding the URI string that RepositoryUri and WorkspaceUriItem inherit.
 */
namespace Applications.Chat.Data
{
    public abstract class UriItem
    {
        public string URI;
    }
}
