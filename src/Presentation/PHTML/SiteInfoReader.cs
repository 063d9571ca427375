using HtmlAgilityPack;

namespace Presentation.PHTML
{
    /// <summary>
    /// Reads the site info of a web page from its head: the og: meta properties, else its title
    /// and description.
    /// </summary>
    public static class SiteInfoReader
    {
        private static readonly HttpClient Client = new HttpClient();

        public static async Task<SiteInfo> GetSiteInfo(Uri uri)
        {
            var document = new HtmlDocument();
            document.LoadHtml(await Client.GetStringAsync(uri));
            var result = new SiteInfo();
            foreach (var meta in document.DocumentNode.SelectNodes("//meta") ?? Enumerable.Empty<HtmlNode>())
            {
                var name = meta.GetAttributeValue("property", null) ?? meta.GetAttributeValue("name", null);
                var content = meta.GetAttributeValue("content", null);
                if (name != null && content != null)
                {
                    result.Properties[name] = HtmlEntity.DeEntitize(content);
                }
            }
            result.url = result.Properties["og:url"] ?? uri.ToString();
            result.type = result.Properties["og:type"];
            result.title = result.Properties["og:title"] ?? HtmlEntity.DeEntitize(document.DocumentNode.SelectSingleNode("//title")?.InnerText)?.Trim();
            result.description = result.Properties["og:description"] ?? result.Properties["description"];
            result.site_name = result.Properties["og:site_name"] ?? uri.Host;
            result.image = result.Properties["og:image"];
            return result;
        }
    }
}
