namespace DORLERIA.Repositories.Data
{
    /// <summary>
    /// One service a repository advertises; ServiceKind holds one entry of the status's service
    /// list.
    /// </summary>
    public class RepositoryServiceAd
    {
        public string ServiceKind;
    }
}
