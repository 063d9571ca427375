namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// Holds a single member, Honored.
    /// </summary>
    public enum PublicationEventKind
    {
        Honored,
    }
}
