using DORLERIA.Messages.Data;
using DORLERIA.Publications.Data;

namespace DORLERIA.Messages
{
    /// <summary>
    /// The user's messages: those received in the inbox of the repositories searched, and those
    /// the user sent.
    /// </summary>
    public class MessageManager
    {
        private readonly ICollectionManager _workspace;

        public MessageManager(ICollectionManager workspace)
        {
            _workspace = workspace;
        }

        public override string ToString()
        {
            return GetType().Name;
        }

        public Task<MessageReadingResult> Read(MessageReadingParameters parameters)
        {
            throw new NotSupportedException("E5399-01: MessageManager.Read not yet joined.");
        }

        /// <summary>
        /// The message with the publication identifier, or null.
        /// </summary>
        public Task<MessageResult> GetMessage(string pid)
        {
            throw new NotSupportedException("E5399-01: MessageManager.GetMessage not yet joined.");
        }
    }
}
