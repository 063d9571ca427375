namespace DORLERIA.Security
{
    /// <summary>
    /// Finds an owner among the contexts the workspace knows.
    /// </summary>
    public class DORLERIACertificateResolver : ICertificateResolver
    {
        private readonly ICollectionManager _collections;

        public DORLERIACertificateResolver(ICollectionManager collections)
        {
            _collections = collections;
        }

        public Task<CertificateLookupResult> Lookup(string owner)
        {
            return Task.FromResult(new CertificateLookupResult { Security = _collections.Certificates.LookupContext(owner) });
        }
    }
}
