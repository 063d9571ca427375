using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Common;

namespace Communication.Server.HTTP
{
    /// <summary>
    /// An HTTP/1.1 server of its own over a TcpListener: one request per connection, bodies by
    /// Content-Length, TLS when a certificate is given. A handler may switch the connection to raw
    /// mode; the server then hands it to that service and keeps it open.
    /// </summary>
    public abstract class HTTPServer : HttpServerUtilityBase, IDisposable
    {
        /// <summary>
        /// A head that has not ended past 64 KiB is refused with 431.
        /// </summary>
        private const int MaximumHeadLength = 64 * 1024;

        private readonly List<HTTPContext> _rawcontexts = new List<HTTPContext>();

        private TcpListener _listener;

        private X509Certificate2 _certificate;

        public string Location { get; private set; }

        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// Logs only when condition is true.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        /// <summary>
        /// The handler fills hc.Response or calls SwitchToRawMode. An exception becomes a 500
        /// reply.
        /// </summary>
        protected abstract Task ProcessRequest(HTTPContext hc);

        public void Start(string address, int port, X509Certificate2 certificate, string hostname)
        {
            _certificate = certificate;
            _listener = new TcpListener(IPAddress.Parse(address), port);
            _listener.Start();
            // Port 0 picks a free port. The port is read back so Location shows the real one.
            port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // The hostname goes only into Location. The listener binds to address.
            Location = (certificate == null ? "http" : "https") + "://" + (hostname ?? address) + ":" + port + "/";
            // The accept loop runs without being awaited, so Start returns once listening.
            _ = AcceptAsync(_listener);
        }

        private async Task AcceptAsync(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }
                // Each connection is served without being awaited, so a slow client does not hold
                // up accepting others.
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            Stream stream = client.GetStream();
            bool keep = false;
            try
            {
                if (_certificate != null)
                {
                    SslStream ssl = new SslStream(stream);
                    // The TLS handshake comes before any request is read. A failed handshake ends
                    // the connection through the outer catch.
                    await ssl.AuthenticateAsServerAsync(_certificate);
                    stream = ssl;
                }
                HTTPContext hc = new HTTPContext(this, stream);
                int status = await ReadRequest(hc);
                if (status == 0)
                {
                    try
                    {
                        await ProcessRequest(hc);
                    }
                    catch (Exception x)
                    {
                        Log.CreateWarning().WithHeader("W5302-01: HTTP " + hc.Request.HttpMethod + " " + hc.Request.Path + " failed: " + x.PruneToSignificant().Message).Submit();
                        // A handler that switched to raw mode and then threw gets no reply and no
                        // service. The finally closes the connection.
                        if (hc.RawService != null)
                        {
                            return;
                        }
                        // The failure's message goes back to the client as a 500 text reply.
                        SetText(hc.Response, 500, x.PruneToSignificant().Message);
                    }
                }
                else
                {
                    SetText(hc.Response, status, "E5302-02: request was not accepted.");
                }
                // In raw mode, no response is written and the connection passes to the service
                // until Dispose stops it.
                if (hc.RawService != null)
                {
                    // From here on, the finally leaves the stream and client open, even if the
                    // service's Start throws.
                    keep = true;
                    lock (_rawcontexts)
                    {
                        _rawcontexts.Add(hc);
                    }
                    hc.RawService.Start(hc, hc.RawParameter);
                    return;
                }
                await WriteResponse(hc);
            }
            catch (Exception x)
            {
                Trace(true, "M5302-03: connection ended: " + x.Message);
            }
            finally
            {
                if (!keep)
                {
                    stream.Dispose();
                    client.Dispose();
                }
            }
        }

        private static void SetText(HttpResponseBase response, int status, string text)
        {
            response.StatusCode = status;
            response.ContentType = "text/plain; charset=utf-8";
            // Headers are cleared so an error reply carries none that the handler set.
            response.Headers.Clear();
            response.OutputStream = new MemoryStream(Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        /// <summary>
        /// Reads the request head and body into the context. Returns 0, or the status that refuses
        /// the request.
        /// </summary>
        private static async Task<int> ReadRequest(HTTPContext hc)
        {
            MemoryStream head = new MemoryStream();
            byte[] buffer = new byte[4096];
            int end = -1;
            while (end < 0)
            {
                // A read may run past the head into the body. Those bytes are kept and used later
                // as the start of the body.
                int count = await hc.Stream.ReadAsync(buffer, 0, buffer.Length);
                if (count == 0)
                {
                    throw new EndOfStreamException("E5302-04: connection closed before the request head ended.");
                }
                head.Write(buffer, 0, count);
                // GetBuffer avoids a copy. Its capacity can exceed the data, hence the explicit
                // length.
                end = IndexOfHeadEnd(head.GetBuffer(), (int)head.Length);
                // The check follows a whole read, so a head may grow to about 64 KiB plus one
                // 4096-byte buffer before refusal.
                if (end < 0 && head.Length > MaximumHeadLength)
                {
                    return 431;
                }
            }
            byte[] data = head.ToArray();
            string[] lines = Encoding.ASCII.GetString(data, 0, end).Split("\r\n");
            string[] requestline = lines[0].Split(' ');
            // The request line must be exactly method, target and version. Any other number of
            // spaces gives 400.
            if (requestline.Length != 3)
            {
                return 400;
            }
            HttpRequestBase request = hc.Request;
            request.HttpMethod = requestline[0];
            string target = requestline[1];
            int query = target.IndexOf('?');
            // Only the path is unescaped here. The query string is parsed on its own.
            request.Path = Uri.UnescapeDataString(query < 0 ? target : target.Substring(0, query));
            request.QueryString = HttpUtility.ParseQueryString(query < 0 ? string.Empty : target.Substring(query + 1));
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    // Lines without a colon, or starting with one, are skipped. A repeated header
                    // adds to the same name.
                    request.Headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                }
            }
            if (request.Headers["Transfer-Encoding"] != null)
            {
                // Chunked bodies are refused with 411, since only Content-Length bodies are read.
                return 411;
            }
            // A missing or unreadable Content-Length means no body.
            long length = long.TryParse(request.Headers["Content-Length"], out long l) ? l : 0;
            MemoryStream body = new MemoryStream();
            // Bytes read past the blank line start the body. For example, 100 bytes read with the
            // head ending at 60 give 100 - 64 = 36 body bytes.
            body.Write(data, end + 4, data.Length - end - 4);
            while (body.Length < length)
            {
                // Each read asks for no more than the body still owed.
                int count = await hc.Stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, length - body.Length));
                if (count == 0)
                {
                    throw new EndOfStreamException("E5302-05: connection closed before the request body ended.");
                }
                body.Write(buffer, 0, count);
            }
            body.Position = 0;
            request.InputStream = body;
            return 0;
        }

        private static int IndexOfHeadEnd(byte[] data, int length)
        {
            // i + 3 < length keeps the four-byte test inside the filled part.
            for (int i = 0; i + 3 < length; i++)
            {
                if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
                {
                    return i;
                }
            }
            return -1;
        }

        private static async Task WriteResponse(HTTPContext hc)
        {
            HttpResponseBase response = hc.Response;
            Stream output = response.OutputStream;
            byte[] body;
            // ToArray takes the whole content, whatever the stream's position.
            if (output is MemoryStream memory)
            {
                body = memory.ToArray();
            }
            else
            {
                MemoryStream copy = new MemoryStream();
                // Other streams are rewound to send the whole body, so they must be seekable.
                output.Position = 0;
                await output.CopyToAsync(copy);
                body = copy.ToArray();
            }
            StringBuilder head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(response.StatusCode).Append(' ').Append(GetReasonPhrase(response.StatusCode)).Append("\r\n");
            foreach (string name in response.Headers.AllKeys)
            {
                head.Append(name).Append(": ").Append(response.Headers[name]).Append("\r\n");
            }
            if (response.ContentType != null)
            {
                head.Append("Content-Type: ").Append(response.ContentType).Append("\r\n");
            }
            if (response.RedirectLocation != null)
            {
                head.Append("Location: ").Append(response.RedirectLocation).Append("\r\n");
            }
            // Content-Length always comes from the buffered body. The connection is closed after
            // one reply.
            head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            head.Append("Connection: close\r\n\r\n");
            byte[] headbytes = Encoding.ASCII.GetBytes(head.ToString());
            await hc.Stream.WriteAsync(headbytes, 0, headbytes.Length);
            await hc.Stream.WriteAsync(body, 0, body.Length);
            await hc.Stream.FlushAsync();
        }

        internal static string GetReasonPhrase(int status)
        {
            // The enum name is split before each capital that follows a lower-case letter, so 404
            // NotFound becomes "Not Found". Undefined codes get "Status".
            return Enum.IsDefined(typeof(HttpStatusCode), status)
                ? Regex.Replace(((HttpStatusCode)status).ToString(), "(?<=[a-z])([A-Z])", " $1")
                : "Status";
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Stopping the listener ends AcceptAsync through its catch.
            _listener?.Stop();
            HTTPContext[] raw;
            lock (_rawcontexts)
            {
                // The list is copied and cleared under the lock, so the services are stopped
                // outside it.
                raw = _rawcontexts.ToArray();
                _rawcontexts.Clear();
            }
            foreach (HTTPContext hc in raw)
            {
                hc.RawService.Stop(hc);
            }
        }
    }
}
