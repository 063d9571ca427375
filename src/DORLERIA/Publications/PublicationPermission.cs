namespace DORLERIA.Publications
{
    /// <summary>
    /// The lower-case member names are written to and parsed from the manifest XML exactly as they
    /// stand.
    /// </summary>
    public enum PublicationPermission
    {
        read,
        write,
        recipient,
        owner
    }
}
