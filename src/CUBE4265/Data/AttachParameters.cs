using CUBE4265.Security;

namespace CUBE4265.Data
{
    /// <summary>
    /// One attachment to add under an anchor, or (Detach) to take away by its content key.
    /// </summary>
    public class AttachParameters
    {
        public AttachAction ActionCode;

        public string ContentType;

        public byte[] Content;

        public byte[] ContentKey;

        public string Index;

        public AttachmentAccessControl AccessControl;

        public AttachmentSignature Signature;
    }
}
