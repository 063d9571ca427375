namespace DORLERIA.Dashboard
{
    public enum ItemUsageEvent
    {
        /// <summary>
        /// Read is the only event kind defined.
        /// </summary>
        Read
    }
}
