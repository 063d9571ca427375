/*
 * Presents a root or directory, rendering first the templates given at construction and then the
 * generic "listing".
 */
using DORLERIA.Manifest;
using Applications.Chat.Manifest.Abstract;

namespace Applications.Chat.Manifest.Presentations
{
    class ContainerPresentation : PresentationBase
    {
        private readonly string[] _renderingtemplates;
        public ContainerPresentation(IManifestEntry entry, params string[] renderingtemplates)
            : base(entry)
        {
            _renderingtemplates = renderingtemplates;
        }
        protected override IEnumerable<string> GetRenderingTemplates()
        {
            // The contacts directory gives "contact-listing" then "listing"; with no arguments
            // only "listing" remains, since an empty params call yields an empty array.
            return _renderingtemplates.Concat(new[] { "listing" });
        }
    }
}
