namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// Roles ascend: each one holds the rights of those before it.
    /// </summary>
    public enum SharingRole
    {
        Reader,
        Recipient,
        Contributor,
        Administrator,
        Owner
    }
}
