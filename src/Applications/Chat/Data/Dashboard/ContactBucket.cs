/*
 * Empty DashboardBucket subclass; code can tell it apart only by type.
 */
using Applications.Chat.Data.Abstract;

namespace Applications.Chat.Data.Dashboard
{
    public class ContactBucket       : DashboardBucket
    {
    }
}
