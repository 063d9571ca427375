using System.Web;
using Communication.Server.HTTP.Abstract;

namespace Communication.Server.HTTP
{
    /// <summary>
    /// One request on one connection: the handlers' HTTP context, and the connection a service can
    /// take over.
    /// </summary>
    public class HTTPContext : HttpContextBase, IRawSocketContext
    {
        private readonly HTTPServer _server;

        /// <summary>
        /// Both start empty. The server fills the request before any handler runs.
        /// </summary>
        private readonly HttpRequestBase _request = new HttpRequestBase();

        private readonly HttpResponseBase _response = new HttpResponseBase();

        public HTTPContext(HTTPServer server, Stream stream)
        {
            _server = server;
            Stream = stream;
        }

        public override HttpServerUtilityBase Server => _server;

        public override HttpRequestBase Request => _request;

        public override HttpResponseBase Response => _response;

        /// <summary>
        /// Under TLS this is the TLS stream, so a raw service reads and writes plain data.
        /// </summary>
        public Stream Stream { get; }

        public IRawSocketService RawService { get; private set; }

        public object RawParameter { get; private set; }

        /// <summary>
        /// Only records the service. After the handler returns, the server writes no response,
        /// starts the service and keeps the connection open.
        /// </summary>
        public void SwitchToRawMode(IRawSocketService service, object parameter)
        {
            RawService = service;
            RawParameter = parameter;
        }
    }
}
