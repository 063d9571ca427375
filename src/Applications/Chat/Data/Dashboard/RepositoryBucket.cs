/*
 * Empty DashboardBucket subclass that exists only as a distinct type.
 */
using Applications.Chat.Data.Abstract;

namespace Applications.Chat.Data.Dashboard
{
    public class RepositoryBucket    : DashboardBucket
    {
    }
}
