using System.Text;
using HtmlAgilityPack;

namespace Presentation.PHTML
{
    /// <summary>
    /// Turns HTML as browsers accept it into PHTML: the same markup as well-formed XML, so that
    /// it loads into an XmlDocument.
    /// </summary>
    public class PhtmlConverter
    {
        /// <summary>
        /// Reads UTF-8 HTML from the source and writes it to the destination as UTF-8 XML.
        /// </summary>
        public void ConvertToPHTML(Stream source, Stream destination)
        {
            var document = new HtmlDocument();
            document.OptionOutputAsXml = true;
            document.OptionFixNestedTags = true;
            document.Load(source, Encoding.UTF8);
            // HTML's named entities are no XML: the text gets numeric ones.
            foreach (var text in document.DocumentNode.DescendantsAndSelf().OfType<HtmlTextNode>())
            {
                text.Text = HtmlEntity.DeEntitize(text.Text);
            }
            using (var writer = new StreamWriter(destination, new UTF8Encoding(false), 4096, leaveOpen: true))
            {
                document.Save(writer);
            }
        }
    }
}
