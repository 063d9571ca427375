namespace Applications.Chat.Data
{
    /// <summary>
    /// The values are powers of two and combine: 5 is TrustedName and DomainAuthority.
    /// </summary>
    [Flags]
    public enum CertificateDisposition
    {
        None = 0,
        TrustedName = 1,
        EndUser = 2,
        DomainAuthority = 4,
        ApplicationRoot = 8,
    }
}
