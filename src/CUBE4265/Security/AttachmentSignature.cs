namespace CUBE4265.Security
{
    /// <summary>
    /// A signer's signature of an attachment.
    /// </summary>
    public class AttachmentSignature
    {
        public string UserName;
    }
}
