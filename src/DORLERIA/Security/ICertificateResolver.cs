namespace DORLERIA.Security
{
    /// <summary>
    /// Finds the security context of a user by name.
    /// </summary>
    public interface ICertificateResolver
    {
        Task<CertificateLookupResult> Lookup(string owner);
    }
}
