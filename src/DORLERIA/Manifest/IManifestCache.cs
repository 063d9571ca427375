namespace DORLERIA.Manifest
{
    public interface IManifestCache
    {
        /// <summary>
        /// The item at the path with its manifest; a missing item throws FileNotFoundException.
        /// </summary>
        Task<IManifestEntry> GetEntry(IEnumerable<string> path);

        Task<IManifestEntry> GetContactEntry(string userName);

        void Invalidate(string[] path, bool recursive);
    }
}
