using System.Text;

namespace Common
{
    public static class HexDump
    {
        /// <summary>
        /// Lines of an offset, the bytes in hex and the printable ones as text, so many bytes a
        /// line.
        /// </summary>
        public static string Convert(byte[] data, int width)
        {
            StringBuilder text = new StringBuilder();
            for (int offset = 0; data != null && offset < data.Length; offset += width)
            {
                byte[] line = data.Skip(offset).Take(width).ToArray();
                text.AppendFormat("{0:X8}: {1,-" + (width * 3) + "} {2}", offset,
                    string.Join(" ", line.Select(b => b.ToString("X2"))),
                    new string(line.Select(b => b >= 32 && b < 127 ? (char)b : '.').ToArray()));
                text.AppendLine();
            }
            return text.ToString();
        }
    }
}
