using CUBE4265.Security;

namespace CUBE4265.Data
{
    /// <summary>
    /// An attachment as the repository keeps it.
    /// </summary>
    public class AttachResult
    {
        public DateTime UpdateTime;

        public string ContentType;

        public byte[] Content;

        public byte[] ContentKey;

        public List<AttachmentSignature> Signatures;
    }
}
