using System.Collections.Specialized;
using System.Web;

namespace DORLERIA.Converters
{
    /// <summary>
    /// Splits a URI such as <c>cfs:c5115-13?u=bob</c> into what follows its scheme and its
    /// query.
    /// </summary>
    public class UriDiscriminator
    {
        public UriDiscriminator(string uri)
        {
            string rest = uri.Substring(uri.IndexOf(':') + 1);
            int query = rest.IndexOf('?');
            Discriminator = query < 0 ? rest : rest.Substring(0, query);
            QueryString = HttpUtility.ParseQueryString(query < 0 ? string.Empty : rest.Substring(query + 1));
        }

        public string Discriminator { get; }

        public NameValueCollection QueryString { get; }
    }
}
