/*
 * Defines an empty type with no fields or members.
 */
namespace Applications.Chat.Data;

public class NotificationStatus
{
}
