using System.Text;
using CUBE4265.Data;

namespace CUBE4265.Security
{
    /// <summary>
    /// What a signature over an attachment covers: the anchor, the content type and content key,
    /// the signer and the time.
    /// </summary>
    public class AttachmentToBeSigned
    {
        public AttachmentToBeSigned(byte[] anchor, AttachParameters attachment)
            : this(anchor, attachment.ContentType, attachment.ContentKey)
        {
        }

        public AttachmentToBeSigned(byte[] anchor, AttachResult attachment)
            : this(anchor, attachment.ContentType, attachment.ContentKey)
        {
        }

        private AttachmentToBeSigned(byte[] anchor, string contenttype, byte[] contentkey)
        {
            Anchor = anchor;
            ContentType = contenttype;
            ContentKey = contentkey;
        }

        public byte[] Anchor { get; }

        public string ContentType { get; }

        public byte[] ContentKey { get; }

        /// <summary>
        /// Each part with its length before it (four bytes, big-endian), the time as UTC ticks.
        /// </summary>
        public byte[] Encode(SignerReference signer, DateTime timestamp)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                foreach (byte[] part in new[]
                {
                    Anchor, Text(ContentType), ContentKey, Text(signer.UserName), Text(signer.KeyIdentifier),
                    BitConverter.GetBytes(timestamp.ToUniversalTime().Ticks)
                })
                {
                    byte[] value = part ?? new byte[0];
                    byte[] length = BitConverter.GetBytes(value.Length);
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(length);
                    }
                    stream.Write(length, 0, length.Length);
                    stream.Write(value, 0, value.Length);
                }
                return stream.ToArray();
            }
        }

        private static byte[] Text(string value)
        {
            return value == null ? null : Encoding.UTF8.GetBytes(value);
        }
    }
}
