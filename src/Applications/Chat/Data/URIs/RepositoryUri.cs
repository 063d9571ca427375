/*
 * Member-less UriItem subclass; UriCollection.WithURI creates one for each URI added.
 */
namespace Applications.Chat.Data.URIs
{
    public class RepositoryUri : UriItem
    {
    }
}
