using System.Security.Cryptography;
using System.Text;
using Communication.Exceptions;

namespace Communication.Server.HTTP.WebSockets
{
    /// <summary>
    /// The server side of the WebSocket opening handshake (RFC 6455).
    /// </summary>
    public static class WebSocketHandlerHelper
    {
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        /// <summary>
        /// Null unless the request asks for a WebSocket upgrade.
        /// </summary>
        public static WebSocketConnect ConnectExtract(HTTPContext hc)
        {
            var headers = hc.Request.Headers;
            if (!string.Equals(headers["Upgrade"], "websocket", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            WebSocketConnect connect = new WebSocketConnect
            {
                Key = headers["Sec-WebSocket-Key"],
                ProtocolsRequested = (headers["Sec-WebSocket-Protocol"] ?? string.Empty)
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            };
            connect.IsValid = hc.Request.HttpMethod == "GET"
                && (headers["Connection"] ?? string.Empty).Split(',').Any(t => t.Trim().Equals("Upgrade", StringComparison.OrdinalIgnoreCase))
                && headers["Sec-WebSocket-Version"] == "13"
                && !string.IsNullOrEmpty(connect.Key);
            if (!connect.IsValid)
            {
                connect.Error = new WebSocketServerException("E5303-01: WebSocket upgrade request was not valid.");
            }
            return connect;
        }

        /// <summary>
        /// Writes the 101 answer to the connection itself.
        /// </summary>
        public static void ConnectConfirm(HTTPContext hc, WebSocketConnect connect)
        {
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(connect.Key + AcceptGuid)));
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            hc.Stream.Write(head, 0, head.Length);
            hc.Stream.Flush();
        }
    }
}
