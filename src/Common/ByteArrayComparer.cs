namespace Common
{
    /// <summary>
    /// Compares byte arrays by content; null comes before any array.
    /// </summary>
    public class ByteArrayComparer : IEqualityComparer<byte[]>
    {
        public static int CompareS(byte[] a, byte[] b)
        {
            if (a == null || b == null)
            {
                // Null equals null, null is less than any array, and any array is greater than
                // null.
                return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            }
            // Byte by byte. When one array is a prefix of the other, the shorter one sorts first.
            return a.AsSpan().SequenceCompareTo(b);
        }

        public bool Equals(byte[] a, byte[] b)
        {
            return CompareS(a, b) == 0;
        }

        public int GetHashCode(byte[] data)
        {
            HashCode hash = new HashCode();
            // Null hashes like an empty array, yet the two are still unequal under Equals.
            hash.AddBytes(data ?? Array.Empty<byte>());
            return hash.ToHashCode();
        }
    }
}
