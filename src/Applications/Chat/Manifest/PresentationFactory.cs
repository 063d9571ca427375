/*
 * Chooses the model and presentation objects for entries of the manifest cache. GetModel picks a
 * search-result model for entries from the publication cache and a workspace model otherwise.
 * GetPresentation looks at the manifest first: entries carrying a manifest are dispatched by its
 * template kind, with user manifests split into credential or contact views by certificate lookup.
 * Entries without a manifest are dispatched by change kind: roots and directories get container
 * views, and files get a content view chosen by extension.
 */
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using Applications.Chat.Manifest.Presentations;
using Common;
using Security.Context;
using System.Linq;

namespace Applications.Chat.Manifest
{
    class PresentationFactory
    {
        public static PresentationModel GetModel(IManifestEntry entry)
        {
            PresentationModel model;
            // Publication cache entries become read-only search results; every other source gets a
            // workspace model backed by the file system.
            if (entry.Source is PublicationCacheManifestSource)
                model = new SearchResultPresentationModel(entry);
            else
                model = new WorkspacePresentationModel(entry);
            return model;
        }
        /// <summary>
        /// Awaits the cache lookup for the path, then uses the synchronous overload.
        /// </summary>
        public static async Task<IPresentation> GetPresentation(IManifestCache cache, IEnumerable<string> path)
        {
            return GetPresentation(await cache.GetEntry(path));
        }
        public static IPresentation GetPresentation(IManifestEntry mentry)
        {
            IPresentation presentation;
            // A manifest takes precedence over the change kind, so any entry carrying a manifest
            // gets a manifest presentation whatever its kind.
            if (mentry.Manifest != null)
                presentation = GetPresentationForManifest(mentry);
            else switch (mentry.Self.Kind)
                {
                    case Template.root:
                    case Template.directory:
                        // Only the exact contacts and accounts paths get an extra listing
                        // template; a directory nested below contacts gets the plain container.
                        switch (mentry.Path.ToRootedPath())
                        {
                            case "/@/contacts": presentation = new ContainerPresentation(mentry, "contact-listing"); break;
                            case "/@/accounts": presentation = new ContainerPresentation(mentry, "account-listing"); break;
                            default: presentation = new ContainerPresentation(mentry); break;
                        }
                        break;
                    case Template.file:
                        presentation = GetPresentationForFile(mentry);
                        break;
                    default:
                        // Any change kind other than root, directory or file has no presentation
                        // and throws.
                        throw new NotSupportedException("E4432-02: CHAT presentation for " + mentry.Self.Kind.ToString() + " unavailable.");
                }
            return presentation;
        }
        private static IPresentation GetPresentationForFile(IManifestEntry entry)
        {
            // The last path segment is taken as the file name and its extension is lower-cased, so
            // "photo.PNG" matches ".png"; a name without an extension yields an empty string and
            // falls to binary-editor.
            var ext = entry.Path.LastOrDefault();
            ext = Path.GetExtension(ext).ToLower();
            switch (ext)
            {
                case ".txt":
                case ".cs":
                case ".js":
                    return new ContentPresentation(entry, "text-editor");
                case ".xml":
                case ".adf":
                case ".html":
                    return new ContentPresentation(entry, "xml-editor");
                case ".pdf":
                    return new ContentPresentation(entry, "embedded-pdf");
                case ".png":
                case ".jpg":
                case ".gif":
                case ".jpeg":
                case ".webp":
                    return new ContentPresentation(entry, "image-viewer");
                default:
                    return new ContentPresentation(entry, "binary-editor");
            }
        }
        private static IPresentation GetPresentationForManifest(IManifestEntry entry)
        {
            // Manifest kinds other than user, group and message all share the generic publication
            // presentation.
            switch (entry.Manifest.Template)
            {
                case ManifestKind.UserManifest:
                    return GetPresentationForUserManifest(entry);
                case ManifestKind.GroupManifest:
                    return new GroupPresentation(entry);
                case ManifestKind.Message:
                    return new MessagePresentation(entry);
                default:
                    return new PublicationPresentation(entry);
            }
        }
        private static IPresentation GetPresentationForUserManifest(IManifestEntry entry)
        {
            ISecurityContext security = null;
            // A credential view needs all of these: a source that is a collection manager, a UPN
            // property on the manifest, and a looked-up context that has a private key; failing
            // any of them gives a contact view.
            if (entry.Source is ICollectionManager cm && entry.Manifest?.GetPropertyText("UPN") is string upn)
            {
                var ctx = cm.Certificates.LookupContext(upn, true);
                if (null != ctx && ctx.HasPrivateKey)
                    security = ctx;
            }
            if (null != security)
                return new CredentialPresentation(entry, security);
            return new ContactPresentation(entry);
        }
    }
}
