using System.Security.Cryptography;
using Common;

namespace BRIVOTEC.Network
{
    /// <summary>
    /// The address of a node: 8 random bytes, shown as 16 hex digits. Addresses key routes and
    /// proxy maps, so they compare by value.
    /// </summary>
    public sealed class NetworkAddress : IEquatable<NetworkAddress>
    {
        private readonly string _text;

        private NetworkAddress(byte[] value)
        {
            _text = value.ToHex();
        }

        /// <summary>
        /// An address as the wire gives it.
        /// </summary>
        public NetworkAddress(string text)
            : this(HexEncoding.GetBytes(text ?? throw new ArgumentNullException(nameof(text))))
        {
        }

        public static NetworkAddress Create()
        {
            return new NetworkAddress(RandomNumberGenerator.GetBytes(8));
        }

        public bool Equals(NetworkAddress other)
        {
            return other != null && _text == other._text;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as NetworkAddress);
        }

        public override int GetHashCode()
        {
            return _text.GetHashCode();
        }

        public override string ToString()
        {
            return _text;
        }
    }
}
