namespace MIBEVIA.Schemes
{
    /// <summary>
    /// The scheme manifest: the scheme's properties, supported units and bailment accounts.
    /// </summary>
    public interface ISchemeManifest
    {
        string SchemeURI { get; }
        string CoinRepositoryURI { get; }
        string CubeNetServiceName { get; }
        string MinterGroupName { get; }
        string ReadProperty(string propname);
        IEnumerable<string> GetSupportedUnits();
        bool IsBailmentAccount(byte[] accountidentifier);
    }
}
