namespace System.Web {
  /// <summary>
  /// The response side of an HTTP context.
  /// </summary>
  public class HttpResponseBase {
  }
}
