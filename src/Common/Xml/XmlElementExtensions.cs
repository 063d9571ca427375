using System.Globalization;
using System.Xml;

namespace Common.Xml
{
    /// <summary>
    /// Attribute access for the wallet's XML records: absent attributes read as null, null values
    /// are not written.
    /// </summary>
    public static class XmlElementExtensions
    {
        /// <summary>
        /// Null when the attribute is absent and optional; absent and required throws.
        /// </summary>
        public static string ReadAttributeString(this XmlElement element, string name, bool optional = true)
        {
            if (element.HasAttribute(name))
            {
                return element.GetAttribute(name);
            }
            if (!optional)
            {
                throw new FormatException("E5372-01: attribute " + name.Quote() + " of element " + element.LocalName.Quote() + " required.");
            }
            return null;
        }

        /// <summary>
        /// Sets a non-null value; a null is skipped when optional and throws otherwise.
        /// </summary>
        public static void WriteAttributeString(this XmlElement element, string name, string value, bool optional)
        {
            if (value != null)
            {
                element.SetAttribute(name, value);
            }
            else if (!optional)
            {
                throw new ArgumentNullException(name, "E5372-02: attribute " + name.Quote() + " of element " + element.LocalName.Quote() + " required.");
            }
        }

        public static void WriteAttributeDateTime(this XmlElement element, string name, DateTime value)
        {
            element.SetAttribute(name, value.ToString("O", CultureInfo.InvariantCulture));
        }

        public static DateTime ReadAttributeDateTime(this XmlElement element, string name)
        {
            return DateTime.Parse(element.ReadAttributeString(name, false), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
    }
}
