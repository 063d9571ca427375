/*
 * Base for the view models built over one manifest cache entry, exposing the entry's path, change,
 * manifest identifier and template. The URI and the presentation are computed on first access and
 * cached. AccessControl is rebuilt from the manifest on every read. Subclasses decide how the
 * entry is turned into a DAV object.
 */
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Manifest;
using DORLERIA.Web.DAV;
using Applications.Chat.Converters;
using Applications.Chat.Data;
using Common;
using Communication.Interfaces;
using System;
using System.Collections.Generic;
using System.Web;

namespace Applications.Chat.Manifest
{
    public abstract class PresentationModel
    {
        /// <summary>
        /// Both values are computed once on first read, so later changes to the entry's path or
        /// manifest are not reflected in them.
        /// </summary>
        private readonly Lazy<string> _uri;
        private readonly Lazy<IPresentation> _presentation;
        public AccessControlCollection AccessControl => AccessControlOperations.FromPublicationManifest(this.CacheEntry.Manifest);
        public IManifestEntry CacheEntry { get; }
        public ChangeSet ChangeSet => CacheEntry.ChangeSet;
        public string[] Path => CacheEntry.Path;
        public IPresentation Presentation => _presentation.Value;
        public string PublicationIdentifier => CacheEntry.Manifest?.PublicationIdentifier;
        public Change Self => CacheEntry.Self;
        /// <summary>
        /// Entries without a manifest report Unspecified.
        /// </summary>
        public ManifestKind Template => CacheEntry.Manifest?.Template ?? ManifestKind.Unspecified;
        public string URI => _uri.Value;
        public PresentationModel(IManifestEntry manifest)
        {
            // A null entry is rejected up front because both lazy initializers dereference
            // CacheEntry.
            CacheEntry = manifest ?? throw new ArgumentNullException(nameof(manifest));
            _uri = new Lazy<string>(() => CacheEntry.Path.ToRootedPath());
            _presentation = new Lazy<IPresentation>(this.ValidatePresentation);
        }
        /// <summary>
        /// By default the presentation comes from PresentationFactory; an override can supply
        /// another.
        /// </summary>
        protected virtual IPresentation ValidatePresentation()
        {
            return PresentationFactory.GetPresentation(CacheEntry);
        }
        public abstract IAONDAVObject GetDAVObject(IDAVFileSystemBinding2 fs, bool createif = false);
        /// <summary>
        /// Reading Presentation here triggers its lazy creation if it has not happened yet.
        /// </summary>
        public virtual IEnumerable<PublicationTemplate> GetPublicationTemplates()
        {
            return PublicationTemplateFactory.GetPublicationTemplates(this.Presentation);
        }
    }
}
