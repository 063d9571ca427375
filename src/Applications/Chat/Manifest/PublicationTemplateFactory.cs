/*
 * Describes the publication types that can be created for a presentation, each with a type name
 * and a header resource id. GetPublicationTemplates yields exactly one template: the user
 * template, with a public reader access default, when the presentation's kind string is
 * "UserManifest", and the generic publication template otherwise. GetPublicationTemplate derives
 * both fields from a ManifestKind's name and returns null for Unspecified.
 */
using DORLERIA.Manifest;
using Applications.Chat.Data;

namespace Applications.Chat.Manifest
{
    class PublicationTemplateFactory
    {
        public static IEnumerable<PublicationTemplate> GetPublicationTemplates(IPresentation presentation)
        {
            // The kind is compared as a string; as an iterator, this check runs only when the
            // result is enumerated.
            if (presentation.ManifestKind == "UserManifest")
                yield return CreateUserPublicationTemplate(presentation);
            else
                yield return CreateContentPublicationTemplate(presentation);
        }
        public static PublicationTemplate GetPublicationTemplate(ManifestKind kind)
        {
            switch (kind)
            {
                case ManifestKind.Unspecified:
                    return null;
                default:
                    // For example, GroupManifest gives PublicationType "GroupManifest" and Header
                    // "{CHAT.R.PublicationType.GroupManifest}".
                    return new PublicationTemplate()
                    { 
                        PublicationType = kind.ToString(),
                        Header = "{CHAT.R.PublicationType." + kind.ToString() + "}",
                    };
            }
        }
        private static PublicationTemplate CreateUserPublicationTemplate(IPresentation presentation)
        {
            return new PublicationTemplate()
            {
                PublicationType = "UserManifest",
                Header = "{CHAT.R.PublicationType.UserManifest}",
                DefaultAccessControl = new AccessControlCollection().WithReader("public"),
            };
        }
        private static PublicationTemplate CreateContentPublicationTemplate(IPresentation presentation)
        {
            return new PublicationTemplate()
            {
                PublicationType = "PublicationManifest",
                Header = "{CHAT.R.PublicationType.PublicationManifest}",
            };
        }
    }
}
