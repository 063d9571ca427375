using System.Buffers.Text;
using System.Security.Cryptography;

namespace Common
{
    public static class ByteArrayExtensions
    {
        public static string ToHex(this byte[] data)
        {
            return data == null ? null : Convert.ToHexString(data).ToLowerInvariant();
        }

        public static string ToBase32(this byte[] data)
        {
            return data == null ? null : Base32Encoding.GetString(data);
        }

        public static byte[] ToSHA1(this byte[] data)
        {
            return SHA1.HashData(data);
        }

        public static byte[] ToSHA256(this byte[] data)
        {
            return SHA256.HashData(data);
        }

        /// <summary>
        /// URL-safe Base64 without padding, so that the text can stand in a query string as it is.
        /// </summary>
        public static string Base64Encode(this byte[] data)
        {
            return Base64Url.EncodeToString(data);
        }

        /// <summary>
        /// The bytes followed by those of each further array; a null array adds nothing.
        /// </summary>
        public static byte[] Concat(this byte[] data, params byte[][] more)
        {
            return new[] { data }.Concat(more).Where(a => a != null).SelectMany(a => a).ToArray();
        }

        public static byte[] Extract(this byte[] data, int offset, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(data, offset, result, 0, length);
            return result;
        }
    }
}
