namespace DORLERIA.Collections.Data
{
    /// <summary>
    /// A persistent mount is kept over a restart; a temporary one is dropped.
    /// </summary>
    public enum MountMode
    {
        Persistent,
        Temporary
    }
}
