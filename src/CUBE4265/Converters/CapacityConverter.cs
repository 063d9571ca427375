using System.Globalization;

namespace CUBE4265.Converters
{
    /// <summary>
    /// Capacity and quota figures as text, the same in every culture.
    /// </summary>
    public static class CapacityConverter
    {
        private static readonly string[] Units = { "KB", "MB", "GB", "TB" };

        /// <summary>
        /// Bytes below 1024 as they are ("0 B"); else in steps of 1024 up to TB, with one decimal
        /// ("1.5 MB"). A negative figure keeps its sign.
        /// </summary>
        public static string FormatCapacity(long bytes)
        {
            if (Math.Abs((double)bytes) < 1024)
            {
                return bytes.ToString(CultureInfo.InvariantCulture) + " B";
            }
            double value = bytes;
            int unit = -1;
            do
            {
                value /= 1024;
                unit++;
            }
            while (Math.Abs(value) >= 1024 && unit < Units.Length - 1);
            return value.ToString("0.0", CultureInfo.InvariantCulture) + " " + Units[unit];
        }

        /// <summary>
        /// A count with group separators ("1,000").
        /// </summary>
        public static string FormatQuota(long quota)
        {
            return quota.ToString("N0", CultureInfo.InvariantCulture);
        }
    }
}
