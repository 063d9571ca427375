namespace MIBEVIA.Data.Network
{
    /// <summary>
    /// The roles of a service; certificates carry the name in their service-kind extension.
    /// </summary>
    [Flags]
    public enum ServiceKind
    {
        unspecified = 0,
        minter = 1,
        validator = 2,
    }
}
