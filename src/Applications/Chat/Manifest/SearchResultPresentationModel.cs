/*
 * Model for publication cache entries, building a read-only DAV object directly from the cached
 * entry instead of resolving it through the file system binding.
 */
using DORLERIA;
using DORLERIA.Manifest;
using DORLERIA.Changes;
using DORLERIA.Web.DAV;
using Communication.Interfaces;
using System.Linq;
using System.Web;

namespace Applications.Chat.Manifest
{
    class SearchResultPresentationModel : PresentationModel
    {
        public SearchResultPresentationModel(IManifestEntry manifest) 
            : base(manifest)
        {
        }
        public override IAONDAVObject GetDAVObject(IDAVFileSystemBinding2 fs, bool createif = false)
        {
            // IsCollection follows the container kinds and IsFile only the file kind, so any other
            // kind is marked as neither.
            return new AONDAVObject()
            {
                Name = Path.LastOrDefault(),
                Path = Path.ToArray(),
                IsReadOnly = true,
                IsCollection = Self.Kind.IsContainer(),
                IsFile = Self.Kind == DORLERIA.Changes.Template.file,
                PublicationManifest = CacheEntry,
            };
        }
    }
}
