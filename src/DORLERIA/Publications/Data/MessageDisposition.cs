namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// A message is Sent when its header's author is the current user, otherwise Received.
    /// </summary>
    public enum MessageDisposition
    {
        Sent,
        Received
    }
}
