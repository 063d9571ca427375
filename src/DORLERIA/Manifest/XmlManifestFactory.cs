using System.Xml;
using Common;

namespace DORLERIA.Manifest
{
    /// <summary>
    /// Opens the shipped template of a manifest kind for writing, or reads a written
    /// <c>manifest.xml</c>.
    /// </summary>
    public static class XmlManifestFactory
    {
        public static IPublicationManifestTemplate Create(string template)
        {
            Stream stream;
            try
            {
                // The resource is named after the template, e.g. template x reads x.xml.
                stream = typeof(XmlManifestFactory).Assembly.GetResourceStream(template + ".xml");
            }
            catch (FileNotFoundException)
            {
                throw new ArgumentException("E5324-01: manifest template " + template.Quote() + " was not found.");
            }
            // The document is fully loaded before the stream is disposed.
            using (stream)
            {
                return new XmlPublicationManifest(Load(stream));
            }
        }

        public static IPublicationManifest Read(Stream stream)
        {
            XmlDocument document = Load(stream);
            // The root must be manifest in the manifest namespace; a manifest root in another
            // namespace is refused.
            if (document.DocumentElement?.LocalName != "manifest" || document.DocumentElement.NamespaceURI != XmlPublicationManifest.Namespace)
            {
                throw new InvalidDataException("E5324-02: the document is no manifest.");
            }
            return new XmlPublicationManifest(document);
        }

        private static XmlDocument Load(Stream stream)
        {
            // A null resolver keeps external DTDs and entities from being fetched while loading.
            XmlDocument document = new XmlDocument { XmlResolver = null };
            document.Load(stream);
            return document;
        }
    }
}
