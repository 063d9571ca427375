/*
 * Internal, member-less DashboardBucket subclass, visible only within its own assembly.
 */
using Applications.Chat.Data.Abstract;

namespace Applications.Chat.Data.Dashboard
{
    class PostingBucket      : DashboardBucket
    {
    }
}
