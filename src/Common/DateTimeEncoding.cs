using System.Globalization;

namespace Common
{
    /// <summary>
    /// UTC time stamps as round-trip (ISO 8601) text.
    /// </summary>
    public static class DateTimeEncoding
    {
        public static string UniversalTimeToString(DateTime time)
        {
            // Local and Unspecified times are both converted as local time before formatting.
            return time.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        public static DateTime UniversalTimeFromString(string text)
        {
            // Text without a zone is read as UTC, and the result is always UTC.
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }
}
