using System.Text;
using System.Xml;
using System.Xml.Serialization;
using DORLERIA.Model;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;

namespace DORLERIA.Manifest
{
    /// <summary>
    /// The manifest document: <c>&lt;manifest kind="..."&gt;</c> holding property, permission,
    /// participant, repository, publisher, service and publication elements.
    /// </summary>
    internal class XmlPublicationManifest : IPublicationManifest, IPublicationManifestTemplate
    {
        /// <summary>
        /// Every element this class reads or adds lives in this namespace; Children ignores
        /// elements in any other namespace.
        /// </summary>
        public const string Namespace = "urn:dorleria:manifest:1";

        /// <summary>
        /// The root is named publication in the manifest namespace, so a publication child element
        /// deserializes directly and serializes back in the same form.
        /// </summary>
        private static readonly XmlSerializer PublicationSerializer = new XmlSerializer(typeof(PublicationResult), new XmlRootAttribute("publication") { Namespace = Namespace });

        private readonly XmlDocument _document;

        public XmlPublicationManifest(XmlDocument document)
        {
            _document = document;
        }

        private XmlElement Root => _document.DocumentElement;

        private IEnumerable<XmlElement> Children(string name)
        {
            // Only direct children of the root are seen, matched on both local name and namespace.
            return Root.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == name && e.NamespaceURI == Namespace);
        }

        private XmlElement Property(string name)
        {
            // When several properties share a name, the first one in document order wins.
            return Children("property").FirstOrDefault(e => e.GetAttribute("name") == name);
        }

        private static ManifestKind ParseKind(string text)
        {
            // Enum.TryParse also accepts numeric text, so IsDefined is needed to turn an unnamed
            // number into Unknown; null or empty text gives Unknown as well.
            return Enum.TryParse(text, out ManifestKind kind) && Enum.IsDefined(kind) ? kind : ManifestKind.Unknown;
        }

        public string Author => GetPropertyText(nameof(Author));

        public string Description => GetPropertyText(nameof(Description));

        public string DisplayName => GetPropertyText(nameof(DisplayName));

        public string CommonName => GetPropertyText(nameof(CommonName));

        public string MainContentURI => GetPropertyText(nameof(MainContentURI));

        public string PublicationIdentifier => GetPropertyText(nameof(PublicationIdentifier));

        public string CollectionURI => GetPropertyText(nameof(CollectionURI));

        public string ManifestKindText => Root.GetAttribute("kind");

        public ManifestKind Template => ParseKind(ManifestKindText);

        public ManifestKind CollectionTemplate => ParseKind(GetPropertyText(nameof(CollectionTemplate)));

        public string GetPropertyText(string name)
        {
            // Null means the property is absent, which differs from a property with empty text.
            return Property(name)?.InnerText;
        }

        public bool GetPropertyBoolean(string name)
        {
            // Only "true", in any case, counts as true; an absent property or any other text gives
            // false.
            return string.Equals(GetPropertyText(name), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits on blanks and commas, dropping empties: "a, b  c" gives "a", "b" and "c". A
        /// missing property gives no keywords.
        /// </summary>
        public IEnumerable<string> KeywordTexts => (GetPropertyText("Keywords") ?? string.Empty).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

        public IEnumerable<ManifestKeyword> Keywords => KeywordTexts.Select(k => new ManifestKeyword { Text = k }).ToList();

        public IEnumerable<string> Repositories => Children("repository").Select(e => e.GetAttribute("uri")).ToList();

        public IEnumerable<string> Publishers => Children("publisher").Select(e => e.GetAttribute("uri")).ToList();

        public IEnumerable<ServiceDescriptor> Services => Children("service").Select(e => new ServiceDescriptor { ServiceKind = e.GetAttribute("kind") }).ToList();

        /// <summary>
        /// ToList deserializes every publication element once, when the property is read.
        /// </summary>
        public IEnumerable<PublicationResult> Publications => Children("publication").Select(e => (PublicationResult)PublicationSerializer.Deserialize(new XmlNodeReader(e))).ToList();

        /// <summary>
        /// Enum.Parse throws on a role that is neither a member name nor a number; ValidateSchema
        /// reports such roles with an error code.
        /// </summary>
        public IEnumerable<SharingParticipant> Participants => Children("participant")
            .Select(e => new SharingParticipant(e.GetAttribute("user"), Enum.Parse<SharingRole>(e.GetAttribute("role")))).ToList();

        public PublicationAccessControl AccessControl => new PublicationAccessControl
        {
            Entries = Children("permission")
                .Select(e => new PublicationACEntry { UPN = e.GetAttribute("user"), Permission = Enum.Parse<PublicationPermission>(e.GetAttribute("value")) })
                .ToList()
        };

        /// <summary>
        /// Sets the property's text, or adds it after the text there with a blank between; null
        /// takes the property away.
        /// </summary>
        public void SetPropertyText(string name, string value, bool append)
        {
            XmlElement property = Property(name);
            // A null value with no such property leaves the document unchanged.
            if (value == null)
            {
                property?.ParentNode.RemoveChild(property);
                return;
            }
            if (property == null)
            {
                property = Add("property");
                property.SetAttribute("name", name);
            }
            // Appending to empty text adds no leading blank: "a" appended with "b" gives "a b",
            // and "" appended with "b" gives "b".
            property.InnerText = append && property.InnerText.Length > 0 ? property.InnerText + " " + value : value;
        }

        public void SetPermission(string user, PublicationPermission permission)
        {
            // There is one permission element per user, so a repeated call overwrites the value
            // instead of adding a duplicate.
            XmlElement entry = Children("permission").FirstOrDefault(e => e.GetAttribute("user") == user);
            if (entry == null)
            {
                entry = Add("permission");
                entry.SetAttribute("user", user);
            }
            // The value is stored as the member name, which is the form ValidateSchema and
            // AccessControl parse back.
            entry.SetAttribute("value", permission.ToString());
        }

        /// <summary>
        /// The given results take the place of those the manifest held.
        /// </summary>
        public void SetPublications(IEnumerable<PublicationResult> results, object options)
        {
            // ToList copies the matches first, because removing nodes while enumerating the live
            // ChildNodes would skip elements.
            foreach (XmlElement element in Children("publication").ToList())
            {
                Root.RemoveChild(element);
            }
            foreach (PublicationResult result in results ?? Enumerable.Empty<PublicationResult>())
            {
                // The result is serialized into its own document, because XmlSerializer writes
                // through an XmlWriter and not into an existing tree.
                XmlDocument fragment = new XmlDocument();
                using (XmlWriter writer = fragment.CreateNavigator().AppendChild())
                {
                    // Mapping the empty prefix to the manifest namespace writes the element in the
                    // default namespace, with no generated prefix.
                    PublicationSerializer.Serialize(writer, result, new XmlSerializerNamespaces(new[] { new XmlQualifiedName(string.Empty, Namespace) }));
                }
                // A node from another document cannot be appended directly; ImportNode makes a
                // deep copy owned by this document.
                Root.AppendChild(_document.ImportNode(fragment.DocumentElement, true));
            }
        }

        public void AddRepository(string uri, bool publisher)
        {
            // Publishers and repositories are separate element names, and adding the same uri
            // twice adds two elements.
            Add(publisher ? "publisher" : "repository").SetAttribute("uri", uri);
        }

        public void AddParticipant(SharingParticipant participant)
        {
            XmlElement entry = Add("participant");
            entry.SetAttribute("user", participant.UserName);
            entry.SetAttribute("role", participant.Role.ToString());
        }

        private XmlElement Add(string name)
        {
            // Elements are created in the manifest namespace; without it, Children would never
            // find them again.
            return (XmlElement)Root.AppendChild(_document.CreateElement(name, Namespace));
        }

        /// <summary>
        /// The root, its kind and the permission and role values must be known ones.
        /// </summary>
        public void ValidateSchema()
        {
            // Root is null for an empty document; the null comparison then fails the check and
            // throws.
            if (Root?.LocalName != "manifest" || Root.NamespaceURI != Namespace)
            {
                throw new InvalidDataException("E5324-03: manifest root element expected.");
            }
            // A kind that is recognised but Unspecified is rejected the same way as unreadable
            // text.
            if (Template == ManifestKind.Unknown || Template == ManifestKind.Unspecified)
            {
                throw new InvalidDataException("E5324-04: manifest kind " + ManifestKindText + " is not known.");
            }
            foreach (XmlElement entry in Children("permission"))
            {
                // Numeric values pass TryParse, but IsDefined rejects any that name no member.
                if (!Enum.TryParse(entry.GetAttribute("value"), out PublicationPermission permission) || !Enum.IsDefined(permission))
                {
                    throw new InvalidDataException("E5324-05: permission " + entry.GetAttribute("value") + " is not known.");
                }
            }
            foreach (XmlElement entry in Children("participant"))
            {
                if (!Enum.TryParse(entry.GetAttribute("role"), out SharingRole role) || !Enum.IsDefined(role))
                {
                    throw new InvalidDataException("E5324-06: participant role " + entry.GetAttribute("role") + " is not known.");
                }
            }
        }

        public void Save(Stream stream)
        {
            // UTF8Encoding(false) writes no byte order mark, and CloseOutput false leaves the
            // caller's stream open after the writer is disposed.
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false }))
            {
                _document.Save(writer);
            }
        }
    }
}
