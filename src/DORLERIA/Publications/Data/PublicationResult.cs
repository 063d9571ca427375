namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// What one publication left in the repositories: its identifier and keys, and a binding
    /// per anchor it was attached under.
    /// </summary>
    public class PublicationResult
    {
        public string PublicationIdentifier;

        public byte[] PublicationKey;

        public byte[] ContentKey;

        public List<PublicationBinding> Bindings = new List<PublicationBinding>();
    }
}
