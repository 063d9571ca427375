/*
 * Public DashboardBucket subclass that declares no fields or methods of its own.
 */
using Applications.Chat.Data.Abstract;

namespace Applications.Chat.Data.Dashboard
{
    public class SomeDashboardBucket : DashboardBucket
    {
    }
}
