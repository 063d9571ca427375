using System.Net;
using System.Net.Sockets;
using System.Text;
using Common;

namespace Communication.Server.RSH4581
{
    /// <summary>
    /// The remote shell over plain TCP text: each line a client sends is one command, answered
    /// with the command's content and a line end. The connection closes when a command ends the
    /// session.
    /// </summary>
    public class RemoteShellServer : IDisposable
    {
        private readonly IShellService _service;

        private TcpListener _listener;

        public RemoteShellServer(IShellService service)
        {
            _service = service;
        }

        public override string ToString()
        {
            return GetType().Name;
        }

        public void Start(string address, int port)
        {
            _listener = new TcpListener(IPAddress.Parse(address), port);
            _listener.Start();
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
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
                    StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n" };
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        RemoteShellResult result = await _service.ExecuteCommand(line);
                        await writer.WriteLineAsync(result.Content?.TrimEnd('\r', '\n') ?? string.Empty);
                        await writer.FlushAsync();
                        if (result.SessionTerminated)
                        {
                            break;
                        }
                    }
                }
                catch (Exception x)
                {
                    Log.CreateWarning().WithHeader("W5305-05: remote shell connection failed: " + x.Message).Submit();
                }
            }
        }

        public void Dispose()
        {
            _listener?.Stop();
        }
    }
}
