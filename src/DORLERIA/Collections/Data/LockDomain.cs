namespace DORLERIA.Collections.Data
{
    /// <summary>
    /// The only lock domain; SynchronizedFileAccessor stores it as given.
    /// </summary>
    public enum LockDomain
    {
        MasterRepository
    }
}
