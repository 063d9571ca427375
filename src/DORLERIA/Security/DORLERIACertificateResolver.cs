namespace DORLERIA.Security
{
    /// <summary>
    /// Resolves users through the workspace's certificate manager.
    /// </summary>
    public class DORLERIACertificateResolver : ICertificateResolver
    {
        private readonly ICollectionManager _collections;

        public DORLERIACertificateResolver(ICollectionManager collections)
        {
            _collections = collections ?? throw new ArgumentNullException(nameof(collections));
        }

        public Task<CertificateLookupResult> Lookup(string owner)
        {
            return Task.FromResult(new CertificateLookupResult { Security = _collections.Certificates.LookupContext(owner) });
        }
    }
}
