namespace DORLERIA.Dashboard
{
    public interface IDashboardManager
    {
        void ReportItemUsage(ItemUsageReport report);

        /// <summary>
        /// The items used, the last used first.
        /// </summary>
        Task<IEnumerable<DashboardItemStatus>> Read();
    }
}
