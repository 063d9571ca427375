using System.Security.Cryptography;
using Common;
using DORLERIA.Manifest;
using DORLERIA.Publications.Data;

namespace DORLERIA.Publications
{
    /// <summary>
    /// Names and URIs of publications and collections. A collection URI is
    /// <c>cfs:collection:</c> and the Base32 text of 20 bytes: random ones, or the first 20 of a
    /// SHA-256 over its kind and participants, so that the same people get the same URI.
    /// </summary>
    public static class PublicationOperations
    {
        public const string CollectionURIPrefix = "cfs:collection:";

        /// <summary>
        /// 16 random lower-case Base32 characters.
        /// </summary>
        public static string CreateRandomFileName()
        {
            return RandomNumberGenerator.GetBytes(10).ToBase32().ToLowerInvariant();
        }

        /// <summary>
        /// <c>urn:dorleria:</c> and the Base32 text of 20 random bytes.
        /// </summary>
        public static string CreatePublicationIdentifier()
        {
            return "urn:dorleria:" + RandomNumberGenerator.GetBytes(20).ToBase32();
        }

        public static string CreateCollectionURI()
        {
            return CollectionURIPrefix + RandomNumberGenerator.GetBytes(20).ToBase32();
        }

        /// <summary>
        /// From the kind and the names, each once and in ordinal order: the same group of
        /// people in any order gives the same URI.
        /// </summary>
        public static string CreateCollectionURI(ManifestKind kind, IEnumerable<string> names)
        {
            string text = kind + "::" + string.Join(";", names.Where(n => n != null).Distinct().OrderBy(n => n, StringComparer.Ordinal));
            return CollectionURIPrefix + text.ToSHA256().Extract(0, 20).ToBase32();
        }

        /// <summary>
        /// The conversation of the participants, as CREATE makes it; a discriminator makes it
        /// another one among the same people.
        /// </summary>
        public static string BuildConversationURI(string discriminator, IEnumerable<string> participants)
        {
            return CreateCollectionURI(ManifestKind.ChatConversation, string.IsNullOrWhiteSpace(discriminator) ? participants : participants.Append(discriminator));
        }

        /// <summary>
        /// The kind's default folder and the last part of the URI, e.g.
        /// <c>/conversations/ABC...</c>.
        /// </summary>
        public static string BuildConversationMountPath(string uri, ManifestKind kind)
        {
            return kind.GetDefaultContainerPath() + "/" + uri.Substring(uri.LastIndexOf(':') + 1);
        }

        /// <summary>
        /// The earlier publications the new one replaces: the same identifier with other content.
        /// </summary>
        public static IEnumerable<PublicationResult> GetSuperseded(IEnumerable<PublicationResult> publications, PublicationResult pr)
        {
            return publications.Where(p => p.PublicationIdentifier == pr.PublicationIdentifier && ByteArrayComparer.CompareS(p.ContentKey, pr.ContentKey) != 0);
        }
    }
}
