namespace System.Web {
  /// <summary>
  /// The request side of an HTTP context.
  /// </summary>
  public class HttpRequestBase {
  }
}
