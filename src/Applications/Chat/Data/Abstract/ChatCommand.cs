/*
 * Abstract base whose only field, OriginatorTag, each derived command type inherits.
 */
namespace Applications.Chat.Data.Abstract
{
    public abstract class ChatCommand
    {
        public string OriginatorTag;
    }
}
