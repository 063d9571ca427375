using System.Collections.Specialized;
using System.IO;

namespace System.Web {
  /// <summary>
  /// The response side of an HTTP context: what the handlers set is sent when they return.
  /// </summary>
  public class HttpResponseBase {
    public int StatusCode { get; set; } = 200;

    public string RedirectLocation { get; set; }

    public string ContentType { get; set; }

    public NameValueCollection Headers { get; set; } = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

    public Stream OutputStream { get; set; } = new MemoryStream();
  }
}
