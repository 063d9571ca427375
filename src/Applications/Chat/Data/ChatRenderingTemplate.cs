namespace Applications.Chat.Data
{
    public enum ChatRenderingTemplate
    {
        /// <summary>
        /// Unspecified is 0, the default of a field that was never assigned.
        /// </summary>
        Unspecified,
        StaticHtml,
        ImageCollection,
        ContainerListing,
    }
}
