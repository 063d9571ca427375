namespace DORLERIA.Manifest
{
    /// <summary>
    /// Kinds not named in GetDefaultContainerPath are mounted under /collections.
    /// </summary>
    public enum ManifestKind
    {
        Unspecified,
        Unknown,
        UserManifest,
        GroupManifest,
        Message,
        ChatConversation,
        ApplicationManifest,
        PublicationFrame,
        Posting,
        PersonalManifest,
        PrivateFolder,
        SharedFolder,
        RootManifest,
    }
}
