using System.Collections.Specialized;

namespace Presentation.PHTML
{
    /// <summary>
    /// What a page or resource tells of itself (as in its Open Graph meta tags): Properties holds
    /// every named meta value, Elements what else is known of it.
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
