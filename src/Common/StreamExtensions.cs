using System.IO;

namespace Common
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Copies exactly count bytes from the current position; a source that ends first throws.
        /// </summary>
        public static async Task CopySectionAsync(this Stream source, Stream destination, long count)
        {
            var buffer = new byte[81920];
            while (0 < count)
            {
                int n = await source.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (n == 0)
                {
                    throw new EndOfStreamException("E5372-03: stream ended " + count + " bytes before the section end.");
                }
                await destination.WriteAsync(buffer, 0, n);
                count -= n;
            }
        }
    }
}
