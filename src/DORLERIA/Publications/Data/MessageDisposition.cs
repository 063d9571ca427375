namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// Whether a message was sent by the user or received by them.
    /// </summary>
    public enum MessageDisposition
    {
        Sent,
        Received
    }
}
