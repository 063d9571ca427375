/*
 * Inherits every DashboardBucket field unchanged and declares nothing of its own.
 */
using Applications.Chat.Data.Abstract;

namespace Applications.Chat.Data.Dashboard
{
    public class MessageBucket       : DashboardBucket
    {
    }
}
