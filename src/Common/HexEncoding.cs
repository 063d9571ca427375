namespace Common
{
    public static class HexEncoding
    {
        public static byte[] GetBytes(string hex)
        {
            // Either case is accepted. Odd length or a non-hex character throws FormatException.
            return Convert.FromHexString(hex);
        }
    }
}
