using System.Collections.Specialized;

namespace Presentation.PHTML
{
    /// <summary>
    /// What a site tells of a page (its Open Graph fields), and the page's meta properties by
    /// name: a missing one reads as null.
    /// </summary>
    public class SiteInfo
    {
        public string url;
        public string type;
        public string title;
        public string description;
        public string site_name;
        public string image;
        public List<object> Elements;
        public NameValueCollection Properties = new NameValueCollection();
    }
}
