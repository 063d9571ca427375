namespace DORLERIA.Messages.Data
{
    /// <summary>
    /// A posting's name, and the publication of the collection it was made in.
    /// </summary>
    public class PostingParameters
    {
        public string DisplayName;

        public string ContextPublicationIdentifier;
    }
}
