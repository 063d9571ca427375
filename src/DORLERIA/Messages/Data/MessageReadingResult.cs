using DORLERIA.Publications.Data;

namespace DORLERIA.Messages.Data
{
    /// <summary>
    /// A page of messages, and how many matched before paging.
    /// </summary>
    public class MessageReadingResult
    {
        public List<MessageResult> Messages = new List<MessageResult>();

        public int TotalCount;
    }
}
