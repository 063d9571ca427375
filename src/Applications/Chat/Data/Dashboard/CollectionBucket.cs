/*
 * Adds no members to DashboardBucket; only its runtime type differs.
 */
using Applications.Chat.Data.Abstract;

namespace Applications.Chat.Data.Dashboard
{
    public class CollectionBucket    : DashboardBucket
    {
    }
}
