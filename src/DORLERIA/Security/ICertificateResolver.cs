namespace DORLERIA.Security
{
    /// <summary>
    /// Resolves an owner name to its security context.
    /// </summary>
    public interface ICertificateResolver
    {
        /// <summary>
        /// The result is a CertificateLookupResult holding the owner's security context.
        /// </summary>
        Task<CertificateLookupResult> Lookup(string owner);
    }
}
