using DORLERIA.Manifest;

namespace DORLERIA.Security
{
    public interface ITrustManager
    {
        /// <summary>
        /// Finds the manifest entry that a name has under the given trust relation.
        /// </summary>
        Task<IManifestEntry> Lookup(string name, TrustRelation relation);

        void Invalidate(string name);
    }
}
