using System.Net.Http;
using HtmlAgilityPack;

namespace Presentation.PHTML
{
    /// <summary>
    /// Reads the site info of a web page from its head: the title and the meta tags.
    /// </summary>
    public static class SiteInfoReader
    {
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Each <c>meta</c> with a property or name and a content goes into Properties; the Open
        /// Graph ones (<c>og:title</c>, ...) fill the fields, the page title and description
        /// standing in for missing ones.
        /// </summary>
        public static async Task<SiteInfo> GetSiteInfo(Uri uri)
        {
            HtmlDocument document = new HtmlDocument();
            document.LoadHtml(await Http.GetStringAsync(uri));
            SiteInfo result = new SiteInfo { url = uri.ToString() };
            foreach (HtmlNode meta in document.DocumentNode.Descendants("meta"))
            {
                string name = meta.GetAttributeValue("property", null) ?? meta.GetAttributeValue("name", null);
                string content = meta.GetAttributeValue("content", null);
                if (name != null && content != null)
                {
                    result.Properties[name] = HtmlEntity.DeEntitize(content);
                }
            }
            string title = document.DocumentNode.Descendants("title").FirstOrDefault()?.InnerText;
            result.title = result.Properties["og:title"] ?? (title == null ? null : HtmlEntity.DeEntitize(title).Trim());
            result.description = result.Properties["og:description"] ?? result.Properties["description"];
            result.site_name = result.Properties["og:site_name"] ?? uri.Host;
            result.image = result.Properties["og:image"];
            result.type = result.Properties["og:type"];
            result.url = result.Properties["og:url"] ?? result.url;
            return result;
        }
    }
}
