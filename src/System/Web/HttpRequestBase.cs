using System.Collections.Specialized;
using System.IO;

namespace System.Web {
  /// <summary>
  /// The request side of an HTTP context. Headers are looked up in any case.
  /// </summary>
  public class HttpRequestBase {
    public string HttpMethod { get; set; }

    /// <summary>
    /// The decoded path, without the query.
    /// </summary>
    public string Path { get; set; }

    public NameValueCollection QueryString { get; set; } = new NameValueCollection();

    public NameValueCollection Headers { get; set; } = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

    public Stream InputStream { get; set; } = Stream.Null;
  }
}
