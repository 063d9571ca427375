/*
 * Presents a manifest entry that must carry a publication manifest, turning its manifest fields,
 * publication-cache data and services into one cached PublicationProperties object. Manifest
 * results list the publication statuses, then the publishers, then one result per child element
 * whose file a reader can parse; only .cer files have a reader. Rendering templates add
 * conversation and static-html views ahead of the base ones and always end with
 * publication-properties. GetProperties answers the base's default-type request with the cached
 * object, so the base search result picks up the publication title, author and identifiers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA;
using Applications.Chat.Data;
using Applications.Chat.Converters;
using Applications.Chat.Manifest.Abstract;
using Common;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Manifest;
using DORLERIA.Changes;

namespace Applications.Chat.Manifest.Presentations
{
    internal class PublicationPresentation : PresentationBase
    {
        private readonly Lazy<PublicationProperties> _properties;

        protected override Type DefaultPropertyType => typeof(PublicationProperties);

        protected PublicationProperties PublicationProperties => this._properties.Value;

        /// <summary>
        /// The base constructor rejects a null entry first. This one also rejects an entry without
        /// a manifest, which lets the overrides below use Manifest without null checks.
        /// </summary>
        public PublicationPresentation(IManifestEntry entry)
            : base(entry)
        {
            if (this.Entry.Manifest == null)
            {
                throw new ArgumentException("R4439-08: manifest required.");
            }

            this._properties = new Lazy<PublicationProperties>(this.ValidateProperties);
        }

        /// <summary>
        /// Unlike the base, falls back to the common name rather than the last path segment.
        /// </summary>
        protected override string ValidateDisplayName()
        {
            return this.Manifest.DisplayName ?? this.Manifest.CommonName;
        }

        /// <summary>
        /// Built once through the Lazy field. DisplayName goes through Title, so it reuses the
        /// cached display name. Keywords joins the keyword texts with single spaces.
        /// </summary>
        private PublicationProperties ValidateProperties()
        {
            PublicationProperties properties = new PublicationProperties();

            properties.CommonName = this.Manifest.CommonName;
            properties.Kind = this.Manifest.Template.ToString();
            properties.WorkspaceURI = URI;
            properties.AccessControl = AccessControlOperations.FromPublicationManifest(this.Manifest);
            properties.DisplayName = this.Title;
            properties.MainContentURI = this.Manifest.MainContentURI;
            properties.LogoURI = this.Manifest.GetPropertyText("LogoURI");
            properties.SubjectURI = this.Manifest.GetPropertyText("SubjectURI");
            properties.Description = this.Manifest.GetPropertyText("Description");
            properties.PublicationIdentifier = this.Manifest.PublicationIdentifier;
            properties.Author = this.Manifest.GetPropertyText("Author");
            properties.Repositories = ManifestConverter.GetRepositoryURICollection(this.Manifest);
            properties.Publishers = ManifestConverter.GetPublisherURICollection(this.Manifest);
            properties.RevenueAccountURI = this.Manifest.GetPropertyText("RevenueAccountURI");
            properties.EnableComments = this.Manifest.GetPropertyBoolean("EnableComments");
            properties.CollectionURI = this.Manifest.CollectionURI;
            properties.Keywords = this.Manifest.KeywordTexts.ToSeparatorList(" ");
            properties.KeywordInfos = KeywordConverter.ConvertKeywordInfos(this.Manifest.Keywords);

            // Cache-backed entries add the publication time in round-trip "O" format and the
            // content key in two encodings. Other sources leave these fields unset.
            if (this.Entry.Source is PublicationCacheManifestSource publicationsource)
            {
                var pubentry = publicationsource.GetPublicationEntry(this.Entry.Path);

                if (pubentry != null)
                {
                    properties.PublicationTime = pubentry.Header.PublicationTime.ToString("O");
                    properties.PublicationContentKey = pubentry.ContentKey.ToBase32();
                    properties.ContentKey20 = pubentry.ContentKey.To20String();
                }
            }

            var services = this.Manifest.Services;

            // Services stays null when the manifest has none, rather than holding an empty
            // collection.
            if (services?.Any() ?? false)
            {
                properties.Services = new ServiceCollection();
                properties.Services.Entries = services.ToList();
            }

            // Trace calls in this class pass a literal false, so they never log.
            this.Trace(false, $"M4433-08: presentation {this.URI.Quote()} publication properties:", properties.ToDebugString());

            return properties;
        }


        /// <summary>
        /// Results come in a fixed order: one PublicationStatus result if there are publications,
        /// then one Publishers result if there are publishers, then child elements in their listed
        /// order. Elements are read one after another, and unreadable or unhandled ones are
        /// skipped. For example, three children of which one is a .cer file add at most one result.
        /// </summary>
        protected override async Task<ManifestResult[]> ValidateManifestResults()
        {
            var results = new List<ManifestResult>();
            var manifest = this.Entry.Manifest;

            if (manifest != null)
            {
                var publications = manifest.Publications;

                if (publications != null && publications.Any())
                {
                    results.Add(ConvertPublicationsToManifestResult(publications));
                }

                var publishers = manifest.Publishers;

                if (publishers != null && publishers.Any())
                {
                    results.Add(ConvertPublishersToManifestResult(await GetPublisherStatusCollection(publishers)));
                }
            }

            foreach (var change in this.Entry.Self.Elements ?? new List<Change>())
            {
                var result = await TryReadManifest(change.Name);

                if (result != null)
                {
                    results.Add(result);
                }
            }

            this.Trace(false, $"M4383-08: manifest {this.URI.Quote()} found {results.Count} element(s):", results.ToDebugString());

            return results.ToArray();
        }


        /// <summary>
        /// Task.WhenAll keeps the input order, so Items lines up with the manifest's publisher
        /// list.
        /// </summary>
        private async Task<PublisherStatusCollection> GetPublisherStatusCollection(IEnumerable<string> publishers)
        {
            var result = new PublisherStatusCollection();

            var items = await Task.WhenAll(publishers.Select(GetPublisherStatus));

            result.Items = items.ToList();

            return result;
        }

        /// <summary>
        /// Completes at once with a status that holds only the location.
        /// </summary>
        private Task<PublisherStatus> GetPublisherStatus(string uri)
        {
            return Task.FromResult(new PublisherStatus()
            {
                Location = uri,
            });
        }

        private ManifestResult ConvertPublishersToManifestResult(PublisherStatusCollection content)
        {
            return new ManifestResult()
            {
                ResultKind = "Publishers",
                Content = content,
                URI = this.URI,
            };
        }

        private ManifestResult ConvertPublicationsToManifestResult(IEnumerable<PublicationResult> publications)
        {
            return new ManifestResult()
            {
                ResultKind = "PublicationStatus",
                Content = PublicationResultConverter.Convert(publications),
                URI = this.URI,
            };
        }

        /// <summary>
        /// For a ChatConversation manifest with a main content URI on a visible non-container
        /// entry, the order is conversation, static-html, file-properties, publication-properties.
        /// An ApplicationManifest with main content gets no static-html.
        /// </summary>
        protected override IEnumerable<string> GetRenderingTemplates()
        {
            if (this.Manifest.Template == DORLERIA.Manifest.ManifestKind.ChatConversation)
            {
                yield return "conversation";
            }

            if (this.Manifest.MainContentURI != null)
            {
                if (this.Manifest.Template != DORLERIA.Manifest.ManifestKind.ApplicationManifest)
                {
                    yield return "static-html";
                }
            }

            foreach (var template in base.GetRenderingTemplates())
            {
                yield return template;
            }

            yield return "publication-properties";
        }

        /// <summary>
        /// A null format means the default type. IsAssignableFrom returns the cached object for
        /// PublicationProperties or any type it can be assigned to, such as object; other types
        /// fall through to the base and get null.
        /// </summary>
        public override object GetProperties(Type format)
        {
            format = format ?? this.DefaultPropertyType;

            if (format.IsAssignableFrom(typeof(PublicationProperties)))
            {
                return this.PublicationProperties;
            }

            return base.GetProperties(format);
        }

        /// <summary>
        /// Copies each member that GetDataMembers reports for the source's runtime type onto the
        /// target, so the target must expose the same members.
        /// </summary>
        protected void CopyProperties(object from, object to)
        {
            foreach (var member in from.GetType().GetDataMembers())
            {
                var value = member.GetValue(from);

                member.SetValue(to, value);
            }
        }

        /// <summary>
        /// Returns null when no reader matches the extension or when reading throws. The exception
        /// is logged as a warning and not rethrown, so one bad file does not stop
        /// ValidateManifestResults. The reader gets the child's full path, which is the entry path
        /// plus the file name, and the stream is disposed after Read returns.
        /// </summary>
        private async Task<ManifestResult> TryReadManifest(string filename)
        {
            ManifestResult manifest = null;

            IManifestReader reader = this.SelectManifestReader(filename);

            if (reader != null)
            {
                var parameters = new ManifestReaderParameters();

                parameters.Path = Entry.Path.Concat(new[] { filename }).ToArray();

                try
                {
                    this.Trace(false, $"M4379-13: CHAT manifest resource {filename.Quote()} using [{reader.GetType().Name}] ...", parameters.ToDebugString());

                    using (Stream stream = await this.Entry.ReadContent(filename))
                    {
                        manifest = reader.Read(stream, parameters);
                    }
                }
                catch (Exception exception)
                {
                    this.Warning(true, $"W4379-15: manifest {parameters.Path.ToRootedPath().Quote()} reader error ignored: {exception.Message}", exception);
                }
            }
            else
            {
                this.Trace(false, $"M4379-14: manifest {filename.Quote()} not handled.");
            }

            return manifest;
        }

        private IManifestReader SelectManifestReader(string name)
        {
            // The extension is compared in lower case, so "Key.CER" and "key.cer" both pick the
            // certificate reader. Anything else, including a name without an extension, gets null.
            switch (Path.GetExtension(name).ToLower())
            {
            case ".cer":
                return new Readers.CertificateReader();

            default:
                return null;
            }
        }
    }
}
