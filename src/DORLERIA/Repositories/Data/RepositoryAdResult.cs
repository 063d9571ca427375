namespace DORLERIA.Repositories.Data
{
    /// <summary>
    /// What a repository says of itself to anyone.
    /// </summary>
    public class RepositoryAdResult
    {
        public string DisplayName;

        public string Description;

        public string RepositoryURI;

        public string HomePageURI;

        public string LogoURI;

        public List<RepositoryServiceAd> Services = new List<RepositoryServiceAd>();
    }
}
