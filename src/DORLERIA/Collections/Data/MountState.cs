namespace DORLERIA.Collections.Data
{
    /// <summary>
    /// Only Mounted records are filled from their manifest when read.
    /// </summary>
    public enum MountState
    {
        Unavailable,
        Available,
        NotMounted,
        Mounted,
    }
}
