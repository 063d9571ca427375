namespace CUBE4265.Security
{
    /// <summary>
    /// A signer's signature over an attachment, made at Timestamp (UTC).
    /// </summary>
    public class AttachmentSignature
    {
        public string UserName;

        public string KeyIdentifier;

        public DateTime Timestamp;

        public byte[] Value;
    }
}
