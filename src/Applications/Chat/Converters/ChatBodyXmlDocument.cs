/*
 * Parses an HTML fragment into an XML document and rewrites its link and image URIs.
 * LoadHtmlFragment wraps the fragment in a div, runs it through PhtmlConverter into a memory
 * stream and loads the result. TranslateURIs then passes each a href and img src value to a
 * callback, logs the change through Trace and writes the callback's result back.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.IO;

using Common;
using Presentation.PHTML;

namespace Applications.Chat.Converters
{
    public class ChatBodyXmlDocument : XmlDocument
    {
        /// <summary>
        /// Private, so instances come only from LoadHtmlFragment.
        /// </summary>
        ChatBodyXmlDocument() : base() { }

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", /*0*/ this, /*1*/ message).WithData(data).Submit();
            }
        }

        public static ChatBodyXmlDocument LoadHtmlFragment(string htmlfragment)
        {
            // The div wrapper gives the fragment one root element, so plain text or several
            // sibling elements still form a well-formed document.
            var frag = "<div>" + htmlfragment + "</div>";

            using (MemoryStream dest = new MemoryStream())
            using (MemoryStream source = new MemoryStream(frag.ToUTF8()))
            {
                new PhtmlConverter().ConvertToPHTML(source, dest);
                // Writing leaves dest positioned after the data; without rewinding, Load would
                // start reading at the end.
                dest.Position = 0;
                ChatBodyXmlDocument document = new ChatBodyXmlDocument();
                document.XmlResolver = null;
                document.PreserveWhitespace = true;
                document.Load(dest);
                return document;
            }
        }

        public void TranslateURIs(Func<string, string> callback)
        {
            foreach (var node in DocumentElement.SelectNodes("//a|//img"))
            {
                var element = node as XmlElement;
                if (element != null)
                {
                    string attribute;
                    switch (element.LocalName)
                    {
                        case "a":
                            attribute = "href";
                            break;
                        case "img":
                            attribute = "src";
                            break;
                        default:
                            attribute = null;
                            break;
                    }
                    if (attribute != null)
                    {
                        // GetAttribute returns an empty string when the attribute is absent, so
                        // the callback is still called for such elements and its result is then
                        // set.
                        string from = element.GetAttribute(attribute);
                        string to = callback.Invoke(from);
                        Trace(true, "M4389-07: CHAT translate URI " + from + " -> " + to);
                        element.SetAttribute(attribute, to);
                    }
                }
            }
        }
    }
}
