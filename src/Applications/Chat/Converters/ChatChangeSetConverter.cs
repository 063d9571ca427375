using System.Globalization;
using System.Reflection;
using Applications.Chat.Data;
using Applications.Chat.Manifest;
using CFS.Commands.Database.Parameters;
using CFS.Commands.Database.Results;
using Common;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.FileSystems;
using DORLERIA.Manifest;
using Security.Context;

namespace Applications.Chat.Converters
{
    /// <summary>
    /// Turns an item and the elements of its change set into a listing: a row per element with
    /// its presentation's title, icon and menu, filtered, sorted and paged as the command asks.
    /// </summary>
    public class ChatChangeSetConverter
    {
        /// <summary>
        /// Sizes step by 1024 and TB is the last unit, so larger sizes stay in TB: 2048 TB gives
        /// "2048 TB".
        /// </summary>
        private static readonly string[] FileSizeUnits = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// Set through the With methods, which return this so calls chain. Unset pagination gives
        /// all rows, unset filtering none, and a null navigation path the root.
        /// </summary>
        private string _baseuri;
        private string _navigationpath;
        private RecordSetPaginationParameters _pagination;
        private IFileSystemProjector _projector;
        private string[] _relativepath;
        private string _collectionuri;
        private string _renderingtemplate;
        private RecordSetFilteringParameters _filtering;
        private PresentationModel _model;
        private IManifestCache _cache;
        private ISecurityContext _actor;

        public ChatChangeSetConverter WithBaseURI(string baseuri)
        {
            _baseuri = baseuri;
            return this;
        }

        public ChatChangeSetConverter WithNavigationPath(string path)
        {
            _navigationpath = path;
            return this;
        }

        public ChatChangeSetConverter WithPagination(RecordSetPaginationParameters pagination)
        {
            _pagination = pagination;
            return this;
        }

        public ChatChangeSetConverter WithProjector(IFileSystemProjector projector, string[] relativepath)
        {
            _projector = projector;
            _relativepath = relativepath;
            return this;
        }

        public ChatChangeSetConverter WithCollectionURI(string collectionuri)
        {
            _collectionuri = collectionuri;
            return this;
        }

        public ChatChangeSetConverter WithRenderingTemplate(string renderingtemplate)
        {
            _renderingtemplate = renderingtemplate;
            return this;
        }

        public ChatChangeSetConverter WithFiltering(RecordSetFilteringParameters filtering)
        {
            _filtering = filtering;
            return this;
        }

        public ChatChangeSetConverter WithPresentationModel(PresentationModel model)
        {
            _model = model;
            return this;
        }

        public ChatChangeSetConverter WithManifestCache(IManifestCache cache)
        {
            _cache = cache;
            return this;
        }

        public ChatChangeSetConverter WithActor(ISecurityContext actor)
        {
            _actor = actor;
            return this;
        }

        /// <summary>
        /// The listing of the presentation model's item; the change set's elements become its
        /// rows. With no change set, only the item is given (no rows, no pagination).
        /// </summary>
        public async Task<ChatReadResult> ConvertToListing(ChangeSet changes)
        {
            // Self, Presentation and CacheEntry are read from the model below, so it is checked
            // before anything else.
            if (_model == null)
            {
                throw new InvalidOperationException("E5327-50: listing without a presentation model.");
            }
            string[] path = PathBuilder.Parse(_navigationpath ?? string.Empty).ToArray();
            var result = new ChatReadResult();
            result.BaseURI = _baseuri;
            result.BaseItem = ConvertItem(_model.Self, path, _model.Presentation, false);
            result.Path = ConvertToPathSegmentList(path.ToRootedPath(), false, false);
            var manifest = _model.CacheEntry.Manifest;
            // A collection URI given to the converter wins over the manifest's.
            result.CollectionURI = _collectionuri ?? manifest?.CollectionURI;
            if (manifest != null)
            {
                result.ManifestKind = manifest.ManifestKindText;
                result.CollectionTemplate = manifest.GetPropertyText("CollectionTemplate");
                result.MessageIntent = manifest.GetPropertyText("MessageIntent");
                result.PublicationIdentifier = manifest.PublicationIdentifier;
                result.Author = manifest.Author;
                // With no publications, bindings is null and the count test fails. Max is only
                // reached with at least one binding, since Max throws on an empty list.
                var bindings = manifest.Publications?.SelectMany(p => p.Bindings).ToList();
                if (bindings?.Count > 0)
                {
                    result.PublicationTimeRT = bindings.Max(b => b.PublicationTime).ToString("O");
                }
            }
            if (changes != null)
            {
                var items = new List<ChatItemData>();
                // Only user-visible elements become rows; the others count nowhere, not even in
                // Total.
                foreach (var change in changes.Elements.Where(e => e.IsUserVisible()))
                {
                    var childpath = path.Append(change.Name).ToArray();
                    // Each child's cache entry is awaited in turn, in element order. The cache
                    // must be set whenever a change set is given.
                    var presentation = PresentationFactory.GetPresentation(await _cache.GetEntry(childpath));
                    items.Add(ConvertItem(change, childpath, presentation, true));
                }
                // Filtering comes before sorting and paging, so Total counts the rows that passed
                // the filters.
                var rows = Sort(Filter(items)).ToList();
                var pagination = new RecordSetPaginationResult();
                pagination.Total = rows.Count;
                pagination.Skip = _pagination?.Skip ?? 0;
                pagination.Top = _pagination?.Top ?? 0;
                // Top of 0 or less takes every row from Skip on: with 50 rows, Skip 20 and Top 0
                // give rows 20 to 49. A Skip past the end gives an empty list.
                result.Items = rows.Skip(pagination.Skip).Take(pagination.Top > 0 ? pagination.Top : rows.Count).ToList();
                result.Pagination = pagination;
            }
            return result;
        }

        private static ChatItemData ConvertItem(Change change, string[] path, IPresentation presentation, bool ischild)
        {
            var manifest = presentation.Manifest;
            var item = new ChatItemData();
            item.Name = change.Name;
            item.DisplayName = presentation.Title ?? change.Name;
            item.URI = path.ToRootedPath();
            // The manifest kind's icon wins; the change kind and name are only asked when it gives
            // none.
            item.IconRID = ContentTypeSelector.GetIconFromManifestKind(manifest?.ManifestKindText) ?? ContentTypeSelector.GetIconResource(change.Kind, change.Name);
            item.Author = manifest?.Author ?? change.R?.Author as string;
            item.IsContainer = change.Kind.IsContainer();
            // Without a time, the row keeps DateTime's default.
            item.ChangeTime = change.R?.ChangeTime ?? default;
            // Only content with a size sets these, so folders keep FileSize 0 and no size text.
            if (change.Content?.FileSize is long size)
            {
                item.FileSize = size;
                item.FileSizeRID = ConvertFileSize(size);
            }
            // An element may be deleted where its collection may be written.
            item.Actions = ChatMenuFactory.GetActions(presentation, ischild, change, f =>
            {
                // The listing's own item is given as not a child, so it is never deletable.
                f.candelete = ischild && !f.isreadonly;
                return f;
            }).ToList();
            return item;
        }

        /// <summary>
        /// The rows whose field named by each filter's Property holds its Condition (case
        /// ignored); all filters must hold.
        /// </summary>
        private IEnumerable<ChatItemData> Filter(IEnumerable<ChatItemData> items)
        {
            foreach (var filter in _filtering?.Filters ?? new List<RecordSetFilterArgument>())
            {
                // An unknown property throws here, when Filter is called, before any row is read.
                var field = GetField(filter.Property);
                // The field's text is compared, so FileSize 2048 matches the condition "04". A
                // null Condition matches every row whose field is not null. A null field never
                // matches.
                items = items.Where(i => field.GetValue(i)?.ToString()?.Contains(filter.Condition ?? string.Empty, StringComparison.OrdinalIgnoreCase) == true);
            }
            return items;
        }

        /// <summary>
        /// Folders first, then by the field the sorting key names (Name when none), descending
        /// if asked.
        /// </summary>
        private IEnumerable<ChatItemData> Sort(IEnumerable<ChatItemData> items)
        {
            // The sorting key is resolved here, so an unknown key fails the listing even when
            // there are no rows.
            var field = GetField(string.IsNullOrEmpty(_pagination?.SortingKey) ? nameof(ChatItemData.Name) : _pagination.SortingKey);
            // True sorts above false when descending, so containers come first. SortDescending
            // only turns the second key, and folders stay first either way.
            var ordered = items.OrderByDescending(i => i.IsContainer);
            return _pagination?.SortDescending == true
                ? ordered.ThenByDescending(i => field.GetValue(i), Comparer<object>.Default)
                : ordered.ThenBy(i => field.GetValue(i), Comparer<object>.Default);
        }

        private static FieldInfo GetField(string name)
        {
            // A name with no data member throws, so a wrong filter property or sorting key fails
            // the whole listing.
            return typeof(ChatItemData).GetDataMember(name ?? string.Empty)
                ?? throw new ArgumentException("E5327-51: listing field " + (name ?? string.Empty).Quote() + " was not supported.");
        }

        /// <summary>
        /// The size in the largest unit it reaches, rounded: 12345 gives "12 KB".
        /// </summary>
        public static string ConvertFileSize(long size)
        {
            // The size is a double so the fraction survives each division. The unit is chosen
            // before rounding: 1048575 gives 1023.999 KB and prints as "1024 KB".
            double value = size;
            int unit = 0;
            // Math.Abs lets negative sizes scale like positive ones.
            while (Math.Abs(value) >= 1024 && unit < FileSizeUnits.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // The invariant culture keeps the number's form the same on every host.
            return value.ToString("0", CultureInfo.InvariantCulture) + " " + FileSizeUnits[unit];
        }

        /// <summary>
        /// A segment for the root, then one for each name of the path with its rooted URI. Every
        /// caller passes merge and unalias as false: the path is taken as it is.
        /// </summary>
        public static ChatPathSegmentList ConvertToPathSegmentList(string path, bool merge, bool unalias)
        {
            var result = new ChatPathSegmentList();
            result.Segments = new List<ChatPathSegment>
            {
                new ChatPathSegment { Name = "/", DisplayName = "/", URI = "/", IconRID = ContentTypeSelector.GetIconResource(Template.root, null) },
            };
            var names = new List<string>();
            foreach (var name in PathBuilder.Parse(path ?? string.Empty))
            {
                names.Add(name);
                // The URI holds the names so far, so each segment leads to its own level of the
                // path.
                result.Segments.Add(new ChatPathSegment { Name = name, URI = names.ToRootedPath() });
            }
            return result;
        }
    }
}
