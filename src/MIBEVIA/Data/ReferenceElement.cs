/*
 * A ManifestItem holding a TypeID with text or binary content; the constants are URN type
 * identifiers declared on the class.
 */
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data
    {
    public class ReferenceElement : ManifestItem
        {
        public string TypeID;
        public string TextContent;
        public byte[] BinaryContent;

        public const string RefText = "urn:mibevia.net:reftext";
        public const string RefURI = "urn:mibevia.net:refuri";
        public const string SenderQN = "urn:mibevia.net:sender";
        }
    }
