using DORLERIA.Manifest;

namespace DORLERIA.Extensions
{
    public static class ManifestEntryExtensions
    {
        /// <summary>
        /// The entry holds a user's or a group's manifest.
        /// </summary>
        public static bool IsContact(this IManifestEntry entry)
        {
            ManifestKind? kind = entry?.Manifest?.Template;
            return kind == ManifestKind.UserManifest || kind == ManifestKind.GroupManifest;
        }
    }
}
