namespace DORLERIA.Dashboard
{
    public class ItemUsageReport
    {
        /// <summary>
        /// The rooted workspace path of the item.
        /// </summary>
        public string URI;

        public ItemUsageEvent Event;
    }
}
