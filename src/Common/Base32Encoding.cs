namespace Common
{
    /// <summary>
    /// Base32 as RFC 4648 has it (A-Z, 2-7), without padding. Reading ignores case.
    /// </summary>
    public static class Base32Encoding
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string GetString(byte[] data)
        {
            // One character per 5 bits, rounded up. For example, 5 bytes (40 bits) give 8
            // characters, and 1 byte gives (8+4)/5 = 2.
            char[] text = new char[(data.Length * 8 + 4) / 5];
            int buffer = 0, bits = 0, count = 0;
            foreach (byte b in data)
            {
                // Only the low bits still pending are read, so bits shifted out of the top of the
                // int do no harm.
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    text[count++] = Alphabet[(buffer >> (bits - 5)) & 31];
                    bits -= 5;
                }
            }
            if (bits > 0)
            {
                // The last 1 to 4 bits are filled on the right with zero bits.
                text[count++] = Alphabet[(buffer << (5 - bits)) & 31];
            }
            return new string(text, 0, count);
        }

        public static bool TryGetBytes(string text, out byte[] data)
        {
            data = null;
            if (text == null)
            {
                return false;
            }
            List<byte> result = new List<byte>();
            int buffer = 0, bits = 0;
            // '=' is dropped only at the end. Anywhere else it fails as a character outside the
            // alphabet.
            foreach (char c in text.TrimEnd('='))
            {
                int value = Alphabet.IndexOf(char.ToUpperInvariant(c));
                if (value < 0)
                {
                    return false;
                }
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    // Fewer than 8 bits left over at the end are dropped. For example, 2
                    // characters (10 bits) give 1 byte.
                    result.Add((byte)(buffer >> (bits - 8)));
                    bits -= 8;
                }
            }
            data = result.ToArray();
            return true;
        }

        public static byte[] GetBytes(string text)
        {
            if (!TryGetBytes(text, out byte[] data))
            {
                throw new FormatException("E5306-03: text " + text.Quote() + " was not Base32.");
            }
            return data;
        }
    }
}
