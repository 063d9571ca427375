/*
 * Describes an advertised repository by its name, description, links, logo and selection flag.
 */
namespace Applications.Chat.Data;

public class RepositoryAdvertisement
{
	public string DisplayName;
	public string Description;
	public string HomePageURI;
	public bool IsSelected;
	public string Location;
	public string LogoURI;
}
