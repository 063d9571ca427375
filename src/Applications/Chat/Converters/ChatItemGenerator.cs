using System.Security.Cryptography;
using Applications.Chat.Data;
using Common;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Configuration;
using DORLERIA.Content;
using DORLERIA.Manifest;

namespace Applications.Chat.Converters
{
    /// <summary>
    /// Makes the files of a chat item (a posting): its body, its attachments and a Posting
    /// manifest naming the author and what others may do with it.
    /// </summary>
    public class ChatItemGenerator
    {
        private readonly ICollectionManager _collections;
        /// <summary>
        /// The name is made on first use and kept, so every read of ChangeSet uses the same folder.
        /// </summary>
        private readonly Lazy<string> _itemname;
        private string _content;
        private List<object> _attachments;
        private List<string> _permissions;

        public ChatItemGenerator(ICollectionManager collections)
        {
            _collections = collections ?? throw new ArgumentNullException(nameof(collections));
            _itemname = new Lazy<string>(CreateItemName);
        }

        /// <summary>
        /// When set, the files lie in a folder named ItemName.
        /// </summary>
        public bool IncludeItemName { get; set; }

        /// <summary>
        /// The item's folder name: the UTC time and four random characters, fixed on first use.
        /// </summary>
        public string ItemName => _itemname.Value;

        /// <summary>
        /// A new change set with fresh streams is built on each read; attachments are decoded again
        /// each time.
        /// </summary>
        public ChangeSet ChangeSet => CreateChangeSet();

        public ChatItemGenerator WithContent(string content)
        {
            _content = content;
            return this;
        }

        public ChatItemGenerator WithAttachments(List<object> attachments)
        {
            _attachments = attachments;
            return this;
        }

        public ChatItemGenerator WithPermissions(List<string> permissions)
        {
            _permissions = permissions;
            return this;
        }

        private static string CreateItemName()
        {
            // Five random bytes make eight base32 characters, and four are kept. Names made in the
            // same second differ only in those four.
            return DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + RandomNumberGenerator.GetBytes(5).ToBase32().Substring(0, 4).ToLowerInvariant();
        }

        private ChangeSet CreateChangeSet()
        {
            var files = new List<Change>();
            // A null content writes no body file; an empty string writes an empty one.
            if (_content != null)
            {
                files.Add(CreateFile(DORLERIAConfiguration.BodyFileName, _content.ToUTF8()));
            }
            foreach (var attachment in _attachments ?? new List<object>())
            {
                switch (attachment)
                {
                    case MessageAttachment inline:
                        // A null Content gives an empty file.
                        files.Add(CreateFile(inline.FileName, Convert.FromBase64String(inline.Content ?? string.Empty)));
                        break;
                    default:
                        // Any other attachment type stops the whole change set; no partial set is
                        // returned.
                        throw new NotSupportedException("E5327-52: chat item attachment [" + attachment + "] was not supported.");
                }
            }
            var manifest = XmlManifestFactory.Create(ManifestKind.Posting.ToString());
            // The author is the default security's user name and may be null.
            manifest.SetPropertyText("Author", _collections.DefaultSecurity?.UserName, false);
            if (_permissions?.Count > 0)
            {
                // Permissions are joined with spaces; with none, the property is not written at
                // all.
                manifest.SetPropertyText("PostingPermissions", _permissions.ToSeparatorList(" "), false);
            }
            using (var stream = new MemoryStream())
            {
                manifest.Save(stream);
                // The manifest is added last, after the body and the attachments.
                files.Add(CreateFile(ManifestCache.ManifestFileName, stream.ToArray()));
            }
            var cset = ChangeSetFactory.CreateChangeSet();
            if (IncludeItemName)
            {
                var folder = ChangeSetFactory.Directory(ItemName);
                folder.Elements.AddRange(files);
                return cset.WithElement(folder);
            }
            return cset.WithElements(files);
        }

        private static Change CreateFile(string name, byte[] content)
        {
            return ChangeSetFactory.File(name, new AdHocStreamContent(new MemoryStream(content), true));
        }
    }
}
