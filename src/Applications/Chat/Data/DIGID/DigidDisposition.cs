namespace Applications.Chat.Data.DIGID
{
    public enum DigidDisposition
    {
        /// <summary>
        /// Unspecified is 0, the default of a field that was never assigned.
        /// </summary>
        Unspecified,
        Ready,
        Password,
        Unavailable,
    }
}
