namespace DORLERIA.Manifest
{
    public static class ManifestKindExtensions
    {
        /// <summary>
        /// The workspace folder under which collections of the kind are mounted.
        /// </summary>
        public static string GetDefaultContainerPath(this ManifestKind kind)
        {
            // Unlisted kinds, Unspecified and Unknown among them, fall to /collections.
            switch (kind)
            {
                case ManifestKind.ChatConversation:
                    return "/conversations";
                case ManifestKind.SharedFolder:
                    return "/shared";
                case ManifestKind.PrivateFolder:
                    return "/private";
                case ManifestKind.PublicationFrame:
                    return "/publications";
                default:
                    return "/collections";
            }
        }

        /// <summary>
        /// Chats and shared folders need both participants and publication; groups need only
        /// participants, frames only publication.
        /// </summary>
        public static bool HasParticipants(this ManifestKind kind)
        {
            return kind == ManifestKind.ChatConversation || kind == ManifestKind.SharedFolder
                || kind == ManifestKind.GroupManifest || kind == ManifestKind.Message;
        }

        public static bool IsPublicationRequired(this ManifestKind kind)
        {
            return kind == ManifestKind.ChatConversation || kind == ManifestKind.SharedFolder
                || kind == ManifestKind.PublicationFrame || kind == ManifestKind.Message;
        }
    }
}
