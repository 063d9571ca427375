namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// A message as listed: its header fields, who signed it, and whether the user sent or
    /// received it.
    /// </summary>
    public class MessageResult
    {
        public string PublicationIdentifier;

        public string DisplayName;

        public string SignerUserName;

        /// <summary>
        /// The recipients' user names, separated by ";".
        /// </summary>
        public string Recipient;

        public DateTime PublicationTime;

        public string MessageIntent;

        public string CollectionURI;

        public string CollectionTemplate;

        public byte[] ContentKey;

        public MessageDisposition Disposition;

        public string ConversationRoot;

        public string InResponseTo;
    }
}
