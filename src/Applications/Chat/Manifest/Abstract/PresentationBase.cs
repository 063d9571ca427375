/*
 * Supplies the shared behaviour behind manifest-entry presentations. It wraps one IManifestEntry
 * and exposes its title, URI, rendering templates, manifest results, search result and ownership
 * as properties. Most of these values come from virtual Validate or Get methods wrapped in Lazy
 * fields, so each runs at most once, on first read, after any subclass constructor has finished.
 * Subclasses change the output by overriding those methods and GetProperties, which
 * ValidateSearchResult reads through Properties to fill in publication fields. Read-only state and
 * properties are not cached and are recomputed on every read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA;
using DORLERIA.Publications.Data;
using Applications.Chat.Converters;
using Applications.Chat.Data;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using Common;

namespace Applications.Chat.Manifest.Abstract
{
    internal abstract class PresentationBase : IPresentation
    {
        private readonly Lazy<string[]> _renderingtemplates;
        private readonly Lazy<Task<ManifestResult[]>> _manifestresults;
        private readonly Lazy<bool> _ispublicationactionowner;
        private readonly Lazy<SearchResult> _searchresult;
        private readonly Lazy<string> _displayname;
        private readonly Lazy<string> _uri;

        public string AuthorName => Entry.Manifest?.Author;

        public virtual bool CanModify => false;

        protected virtual Type DefaultPropertyType => null;

        public string Description => Entry.Manifest?.Description;

        public IManifestEntry Entry { get; }

        public bool IsPublicationOwner => this._ispublicationactionowner.Value;

        /// <summary>
        /// Not cached: each read calls GetReadOnly again, which in the default implementation opens
        /// the collection.
        /// </summary>
        public bool IsReadOnly => this.GetReadOnly();

        /// <summary>
        /// Falls back to Unspecified when the entry has no manifest.
        /// </summary>
        public DORLERIA.Manifest.ManifestKind Kind => this.Manifest?.Template ?? DORLERIA.Manifest.ManifestKind.Unspecified;

        public string MainContentURI => this.Manifest?.MainContentURI;

        public IPublicationManifest Manifest => this.Entry.Manifest;

        public string ManifestKind => this.Manifest?.ManifestKindText;

        /// <summary>
        /// Blocks on the cached task through Result; if an override's task faults, every read
        /// rethrows the fault wrapped in AggregateException.
        /// </summary>
        public IEnumerable<ManifestResult> ManifestResults => this._manifestresults.Value.Result;

        /// <summary>
        /// Not cached: each read calls GetProperties with the subclass's default type. In this base
        /// that type is null and the result is null.
        /// </summary>
        public object Properties => this.GetProperties(DefaultPropertyType);

        public IEnumerable<string> RenderingTemplates => this._renderingtemplates.Value;

        public SearchResult SearchResult => this._searchresult.Value;

        public virtual string Title => this._displayname.Value;

        public string URI => this._uri.Value;

        /// <summary>
        /// Throws ArgumentNullException for a null entry. The Lazy fields only capture delegates,
        /// so nothing is computed here.
        /// </summary>
        public PresentationBase(IManifestEntry entry)
        {
            this.Entry = entry ?? throw new ArgumentNullException(nameof(entry));

            // Deferring these factories lets the virtual methods they call see fields that a
            // subclass constructor sets after this constructor returns.
            this._renderingtemplates = new Lazy<string[]>(() => { return this.ValidateRenderingTemplates(); });
            this._manifestresults = new Lazy<Task<ManifestResult[]>>(this.ValidateManifestResults);
            this._ispublicationactionowner = new Lazy<bool>(this.ValidateIsPublicationOwner);
            this._searchresult = new Lazy<SearchResult>(this.ValidateSearchResult);
            this._uri = new Lazy<string>(() => { return Entry.Path.ToRootedPath(); });
            this._displayname = new Lazy<string>(this.ValidateDisplayName);
        }

        /// <summary>
        /// Fixed at false, so the verbose trace in ValidateRenderingTemplates never logs.
        /// </summary>
        protected bool Verbose => false;

        public override string ToString() => this.GetType().Name;

        /// <summary>
        /// Logs a debug entry only when condition is true. The header puts this object's type name,
        /// from ToString, left-aligned in a 30-character column before the message.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        private string[] ValidateRenderingTemplates()
        {
            var result = this.GetRenderingTemplates().ToArray();

            this.Trace(this.Verbose, $"M4433-02: presentation {this.Entry.Path.ToRootedPath().Quote()} rendering-templates {result.ToSeparatorList()}.");

            return result;
        }

        /// <summary>
        /// Uses the manifest display name first, else the last path segment. Returns null when
        /// there is no manifest name and the path is empty.
        /// </summary>
        protected virtual string ValidateDisplayName()
        {
            return Entry.Manifest?.DisplayName ?? Entry.Path.LastOrDefault();
        }

        /// <summary>
        /// Builds the search record in stages: generic fields from the manifest, then repositories
        /// and signers from the publication cache when the entry came from one, then overrides from
        /// Properties. With a PublicationProperties, title and author come from it and replace the
        /// manifest author. Otherwise the title is the last path segment or a fixed placeholder.
        /// </summary>
        protected virtual SearchResult ValidateSearchResult()
        {
            SearchResult result = new SearchResult();

            result.SearchResultURI = URI;
            result.PublicationKind = this.Manifest?.Template.ToString();
            result.Author = this.Manifest?.Author;

            result.Actions = ChatMenuFactory.GetActions(this).ToList();

            result.KindIconRID = ContentTypeSelector.GetIconFromManifestKind(this.Manifest?.ManifestKindText);

            // Only cache-backed entries carry repository and signature data. Signers are added
            // only when the header has a signature list, with one contact per signature user name.
            if (Entry.Source is PublicationCacheManifestSource publicationsource)
            {
                var pubentry = publicationsource.GetPublicationEntry(this.Entry.Path);

                if (pubentry != null)
                {
                    result.ContentRepositories = new RepositoryList();
                    result.ContentRepositories.Locations = pubentry.ContentRepositories.Select(r => r.Location).ToList();

                    var sigs = pubentry.Header.Signatures;

                    if (sigs != null)
                    {
                        result.Signers = new ContactReferenceCollection();
                        result.Signers.Role = "Signer";
                        result.Signers.Members = sigs.Select(s => new ContactReference() { UPN = s.UserName }).ToList();
                    }
                }
            }

            if (this.Properties is PublicationProperties pub)
            {
                result.SubjectURI = pub.SubjectURI;
                result.PublicationIdentifier = pub.PublicationIdentifier;
                result.Title = pub.DisplayName;
                result.Author = pub.Author;

                result.Properties = pub;
            }
            else
            {
                result.Title = Entry.Path.LastOrDefault() ?? "(R4425-05:unnamed)";
            }

            // A contact record supplies the author only when no author was set earlier.
            if (this.Properties is ContactRecord contact)
            {
                if (result.Author == null)
                {
                    result.Author = contact.UPN;
                }
            }

            return result;
        }

        /// <summary>
        /// True only when the parent exposes a collection manager whose default security context
        /// has a user name equal to the manifest author under string equality; false in every other
        /// case.
        /// </summary>
        private bool ValidateIsPublicationOwner()
        {
            bool isowner = false;

            if (Entry.Parent.TryGetService<ICollectionManager>() is ICollectionManager cm)
            {
                if (cm.DefaultSecurity is Security.Context.ISecurityContext sc)
                {
                    isowner = sc.UserName == Entry.Manifest?.Author;
                }
            }

            return isowner;
        }

        /// <summary>
        /// Invisible kinds yield no template. Visible containers get "listing" and other visible
        /// entries get "file-properties".
        /// </summary>
        protected virtual IEnumerable<string> GetRenderingTemplates()
        {
            var kind = Entry.Self.Kind;

            if (kind.IsUserVisible())
            {
                if (kind.IsContainer())
                {
                    yield return "listing";
                }
                else
                {
                    yield return "file-properties";
                }
            }
        }

        protected virtual Task<ManifestResult[]> ValidateManifestResults()
        {
            return Task.FromResult(new ManifestResult[0]);
        }

        protected virtual IEnumerable<ManifestResult> GetPublications()
        {
            yield break;
        }

        /// <summary>
        /// Read-only unless the entry's source is a collection manager and the opened collection
        /// reports IsWritable as true. A null collection or any other source type counts as
        /// read-only.
        /// </summary>
        protected virtual bool GetReadOnly()
        {
            var cm = this.Entry.Source as ICollectionManager;

            if (cm != null)
            {
                var ce = cm.OpenCollection(Entry.Path, false);

                return ce?.IsWritable != true;
            }

            return true;
        }

        /// <summary>
        /// The base returns null for every format; subclasses return their own property objects.
        /// </summary>
        public virtual object GetProperties(Type format)
        {
            return null;
        }
    }
}
