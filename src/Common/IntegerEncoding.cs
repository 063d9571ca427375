namespace Common
{
    /// <summary>
    /// Variable-length integers: the value is zigzag-mapped (so small negative numbers stay
    /// short) and written seven bits a byte, least significant group first, the high bit set on
    /// every byte but the last.
    /// </summary>
    public static class IntegerEncoding
    {
        public static int Encode(long value, byte[] buffer)
        {
            ulong rest = (ulong)((value << 1) ^ (value >> 63));
            int count = 0;
            while (rest >= 0x80)
            {
                buffer[count++] = (byte)(rest | 0x80);
                rest >>= 7;
            }
            buffer[count++] = (byte)rest;
            return count;
        }

        public static long Decode(Func<byte> next)
        {
            ulong result = 0;
            for (int shift = 0; ; shift += 7)
            {
                if (shift > 63)
                {
                    throw new FormatException("E5306-02: variable-length integer was too long.");
                }
                byte b = next();
                result |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    break;
                }
            }
            return (long)(result >> 1) ^ -(long)(result & 1);
        }
    }
}
