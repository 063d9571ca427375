using System.IO;
using System.Net;
using System.Net.Sockets;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using Common;

namespace BRIVOTEC.Network.Sockets
{
    /// <summary>
    /// The TCP adapter: it listens on or connects to "ip:port" endpoints, carries messages between
    /// the addresses attached to it, and keeps the service names published through it. The network
    /// is a star: the adapter that listens is the portal, the others connect to it. A frame is
    /// kind, sender, recipient, ticks and IsRequest, then the kind's own fields.
    /// </summary>
    public class InternetNetworkAdapter : INetworkAdapter
    {
        /// <summary>
        /// Frame kinds on the wire; both ends must agree, and an unknown kind makes Receive throw
        /// and the connection close.
        /// </summary>
        private const byte RelayFrame = 1;
        private const byte StatusFrame = 2;
        private const byte PublishFrame = 3;
        private const byte LookupFrame = 4;
        private const byte LookupReplyFrame = 5;

        /// <summary>
        /// Guards every collection below; all network writes happen outside it, under each
        /// connection's own lock.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Dictionary<NetworkAddress, Action<Message>> _attached = new Dictionary<NetworkAddress, Action<Message>>();
        /// <summary>
        /// Recipient address to the connection its frames last came by; a connection's entries go
        /// when it closes.
        /// </summary>
        private readonly Dictionary<NetworkAddress, Connection> _routes = new Dictionary<NetworkAddress, Connection>();
        /// <summary> Names published here (Connection null) or through a connection. </summary>
        private readonly List<(string Name, NetworkAddress Address, Connection From)> _names = new List<(string, NetworkAddress, Connection)>();
        /// <summary>
        /// Connect endpoints in call order; this order, not connection order, decides which one
        /// acts as portal.
        /// </summary>
        private readonly List<string> _endpoints = new List<string>();
        /// <summary>
        /// Holds only connections that stand; an entry goes when its Run returns.
        /// </summary>
        private readonly Dictionary<string, Connection> _outgoing = new Dictionary<string, Connection>();
        private readonly List<Connection> _connections = new List<Connection>();
        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        /// <summary>
        /// Keyed by the ticks of the lookup's timestamp, which the reply carries back in its
        /// header.
        /// </summary>
        private readonly Dictionary<long, TaskCompletionSource<NetworkAddress[]>> _lookups = new Dictionary<long, TaskCompletionSource<NetworkAddress[]>>();
        /// <summary>
        /// Once cancelled, the accept and connect loops stop and a second Dispose returns at once.
        /// </summary>
        private readonly CancellationTokenSource _closing = new CancellationTokenSource();

        public NetworkAddress LocalAddress { get; private set; }

        public event EventHandler RoutingChange;

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(InternetNetworkAdapter));

        public override string ToString()
        {
            return GetType().Name + "(" + LocalAddress + ")";
        }

        public void Start()
        {
            // Each call makes a new address. Before it, LocalAddress is null, goes out as an empty
            // string and is read back as no sender.
            LocalAddress = NetworkAddress.Create();
        }

        /// <summary>
        /// Bind listens on the endpoint; Connect keeps a connection to it, retried every second
        /// until it stands and again after it drops.
        /// </summary>
        public void Bind(string endpoint, BindAction action)
        {
            // A malformed endpoint throws FormatException here, before anything is recorded or
            // started.
            var ep = IPEndPoint.Parse(endpoint);
            if (action == BindAction.Bind)
            {
                var listener = new TcpListener(ep);
                // Throws if the port is taken, before the listener is recorded.
                listener.Start();
                lock (_lock)
                {
                    _listeners.Add(listener);
                }
                Trace(Verbose, "M5374-01: listening on " + endpoint + ".");
                // Not awaited; the loop runs until Dispose stops the listener.
                _ = AcceptLoop(listener);
            }
            else
            {
                lock (_lock)
                {
                    // Recorded before connecting, so IsConnected reports false until this
                    // endpoint's connection stands.
                    _endpoints.Add(endpoint);
                }
                _ = ConnectLoop(endpoint, ep);
            }
        }

        /// <summary>
        /// Routes the service address to the first outgoing connection, unless a route is known.
        /// </summary>
        public void Bind(ServiceEndpointDescriptor endpoint, BindAction action)
        {
            lock (_lock)
            {
                // With no outgoing connection nothing is stored; Send then falls back to
                // FirstOutgoing when a message goes out.
                var first = FirstOutgoing(null);
                // A route already known, learnt or bound, is never overwritten here.
                if (first != null && !_routes.ContainsKey(endpoint.ServiceAddress))
                {
                    _routes[endpoint.ServiceAddress] = first;
                }
            }
        }

        /// <summary>
        /// Completes when every Connect endpoint has its connection.
        /// </summary>
        public async Task WaitForConnections(double seconds, object reason = null)
        {
            // With seconds = 5 the check runs about every 50 ms, about 100 times, before
            // TimeoutException.
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!IsConnected)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException("E5374-02: network connection(s) not established within " + seconds + " s.");
                }
                await Task.Delay(50);
            }
        }

        public void Attach(NetworkAddress address, Action<Message> receiver)
        {
            lock (_lock)
            {
                _attached[address] = receiver;
            }
        }

        /// <summary>
        /// Detaches the address and withdraws its publications.
        /// </summary>
        public void Detach(NetworkAddress address)
        {
            lock (_lock)
            {
                _attached.Remove(address);
                // Only this adapter's own publications go; names learnt through a connection stay
                // until it closes.
                _names.RemoveAll(n => n.Address.Equals(address) && n.From == null);
            }
        }

        public void Send(Message message)
        {
            // No connection is excluded when choosing where to send.
            Send(message, null);
        }

        /// <summary>
        /// Keeps the name here and sends it to every outgoing connection.
        /// </summary>
        public void Publish(string servicename, NetworkAddress address)
        {
            Connection[] outgoing;
            lock (_lock)
            {
                // Tuples compare by value, so a repeat adds nothing, but it is still sent to every
                // connection.
                if (!_names.Contains((servicename, address, null)))
                {
                    _names.Add((servicename, address, null));
                }
                // Snapshot taken under the lock so the writes below run outside it.
                outgoing = _outgoing.Values.ToArray();
            }
            // Connections made later get the name when ConnectLoop replays publications.
            foreach (var connection in outgoing)
            {
                WritePublish(connection, servicename, address);
            }
        }

        /// <summary>
        /// The addresses published here under the name, and those the portal knows.
        /// </summary>
        public async Task<NetworkAddress[]> Lookup(string servicename)
        {
            // Local results come first; the portal's answer adds only addresses not already found.
            var found = LocalLookup(servicename).ToList();
            Connection portal;
            lock (_lock)
            {
                portal = FirstOutgoing(null);
            }
            if (portal != null)
            {
                var timestamp = UniqueTimeSource.GetUniqueTime();
                // Asynchronous continuations keep the caller's code off the receive thread that
                // completes this.
                var pending = new TaskCompletionSource<NetworkAddress[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                lock (_lock)
                {
                    // Registered before the write, so a reply that arrives at once still finds it.
                    _lookups[timestamp.Ticks] = pending;
                }
                try
                {
                    // A failed write closes the connection and skips the wait; only local results
                    // are returned then.
                    if (portal.Write(w =>
                    {
                        WriteHeader(w, LookupFrame, LocalAddress, null, timestamp, true);
                        w.Write(servicename);
                    }))
                    {
                        // Dispose fails this with ObjectDisposedException, which is not caught
                        // here.
                        var answer = await pending.Task.WaitAsync(TimeSpan.FromSeconds(10));
                        // For example local [A] and portal [A, B] give [A, B].
                        found.AddRange(answer.Where(a => !found.Contains(a)));
                    }
                }
                catch (TimeoutException)
                {
                    throw new TimeoutException("E5374-03: service lookup of " + servicename.Quote() + " not answered within 10 s.");
                }
                finally
                {
                    lock (_lock)
                    {
                        // Removed on every path, so a late reply finds no entry and is dropped.
                        _lookups.Remove(timestamp.Ticks);
                    }
                }
            }
            Trace(Verbose, "M5374-04: lookup of " + servicename.Quote() + " found " + found.Count + " address(es).");
            return found.ToArray();
        }

        public void Dispose()
        {
            Connection[] connections;
            TaskCompletionSource<NetworkAddress[]>[] lookups;
            lock (_lock)
            {
                if (_closing.IsCancellationRequested)
                {
                    return;
                }
                _closing.Cancel();
                // Stopping the listeners ends any pending accept.
                _listeners.ForEach(l => l.Stop());
                connections = _connections.ToArray();
                // Snapshots taken under the lock; closing and failing run outside it, since each
                // Run takes the lock as it ends.
                lookups = _lookups.Values.ToArray();
            }
            foreach (var connection in connections)
            {
                connection.Close();
            }
            foreach (var lookup in lookups)
            {
                // Pending lookups fail at once instead of waiting out their 10 s.
                lookup.TrySetException(new ObjectDisposedException(ToString()));
            }
        }

        private bool IsConnected
        {
            get
            {
                lock (_lock)
                {
                    // True when there are no Connect endpoints at all.
                    return _endpoints.All(_outgoing.ContainsKey);
                }
            }
        }

        /// <summary>
        /// The connection of the first Connect endpoint that stands, other than the one given.
        /// Call under the lock.
        /// </summary>
        private Connection FirstOutgoing(Connection except)
        {
            foreach (var endpoint in _endpoints)
            {
                // Skipping the given connection keeps a message from going straight back the way
                // it came.
                if (_outgoing.TryGetValue(endpoint, out var connection) && connection != except)
                {
                    return connection;
                }
            }
            return null;
        }

        private NetworkAddress[] LocalLookup(string servicename)
        {
            lock (_lock)
            {
                // Distinct, so an address both published here and learnt through a connection
                // appears once.
                return _names.Where(n => n.Name == servicename).Select(n => n.Address).Distinct().ToArray();
            }
        }

        /// <summary>
        /// Delivers to an attached address, else along the route learnt from its frames, else to
        /// the first outgoing connection that is not the one it came by. A request that can go
        /// nowhere is answered with a status error; anything else is dropped.
        /// </summary>
        private void Send(Message message, Connection from)
        {
            Action<Message> receiver;
            Connection route;
            lock (_lock)
            {
                // An attached recipient wins over any route.
                _attached.TryGetValue(message.Recipient, out receiver);
                // A route leading back to the connection the message came by is not used; the
                // first other outgoing one is tried instead.
                if (!_routes.TryGetValue(message.Recipient, out route) || route == from)
                {
                    route = FirstOutgoing(from);
                }
            }
            if (receiver != null)
            {
                if (message is RelayMessage relay)
                {
                    // MemoryStream.ToArray copies the whole buffer whatever its position, so the
                    // receiver gets its own stream at position 0.
                    message = new RelayMessage { Sender = relay.Sender, Recipient = relay.Recipient, Timestamp = relay.Timestamp, IsRequest = relay.IsRequest, Body = new MemoryStream(ReadBody(relay.Body)) };
                }
                // Delivered on the thread pool so a slow receiver holds up neither the caller nor
                // the receive loop.
                ThreadPool.QueueUserWorkItem(_ => Deliver(receiver, message));
            }
            else if (route != null && route.Write(w => WriteMessage(w, message)))
            {
                // Reached only when the write succeeded; a failed write closes the route and falls
                // through below.
                Trace(Verbose, "M5374-05: message to " + message.Recipient + " sent on " + route + ".");
            }
            else if (message is RelayMessage && message.IsRequest)
            {
                // Sent from the recipient's address back to the sender; a null from lets it use
                // the sender's route, which is the connection the request came by.
                Send(new ServiceStatusMessage
                {
                    Sender = message.Recipient,
                    Recipient = message.Sender,
                    Timestamp = UniqueTimeSource.GetUniqueTime(),
                    RequestTimestamp = message.Timestamp,
                    ErrorMessage = "E5374-06: service " + message.Recipient + " was not reachable.",
                }, null);
            }
            else
            {
                // Replies and status messages are never answered, so an unreachable status cannot
                // start a loop of errors.
                Log.Warning("W5374-07: message to " + message.Recipient + " dropped: no route.");
            }
        }

        private void Deliver(Action<Message> receiver, Message message)
        {
            try
            {
                // Exceptions are logged rather than rethrown, since one escaping a thread-pool
                // work item ends the process.
                receiver(message);
            }
            catch (Exception x)
            {
                Log.CreateWarning().WithHeader("W5374-08: message to " + message.Recipient + " failed:").WithExceptionData(x).Submit();
            }
        }

        private async Task AcceptLoop(TcpListener listener)
        {
            while (!_closing.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(_closing.Token);
                }
                catch (Exception x)
                {
                    // Any accept error ends the loop for good; the listener is not restarted.
                    Trace(Verbose && !_closing.IsCancellationRequested, "M5374-09: accept ended: " + x.Message);
                    return;
                }
                // Accepted connections never enter _outgoing; they are reached only through routes
                // learnt from their frames.
                var connection = new Connection(client, client.Client.RemoteEndPoint?.ToString());
                // Run on its own task so accepting continues while the connection is read.
                _ = Task.Run(() => Run(connection));
            }
        }

        private async Task ConnectLoop(string endpoint, IPEndPoint ep)
        {
            while (!_closing.IsCancellationRequested)
            {
                var client = new TcpClient();
                try
                {
                    await client.ConnectAsync(ep, _closing.Token);
                }
                catch (Exception x)
                {
                    // Each attempt uses a new TcpClient; the failed one is disposed.
                    client.Dispose();
                    Trace(Verbose, "M5374-10: connect to " + endpoint + " failed: " + x.Message);
                    // Delay swallows cancellation, so the loop condition ends it on Dispose.
                    await Delay(1000);
                    continue;
                }
                var connection = new Connection(client, endpoint);
                (string, NetworkAddress)[] published;
                lock (_lock)
                {
                    // Replaces any earlier entry for this endpoint; it stands until Run returns.
                    _outgoing[endpoint] = connection;
                    // Own publications are replayed on every connect, so the portal learns them
                    // again after a drop.
                    published = _names.Where(n => n.From == null).Select(n => (n.Name, n.Address)).ToArray();
                }
                foreach (var (name, address) in published)
                {
                    WritePublish(connection, name, address);
                }
                Trace(Verbose, "M5374-11: connected to " + endpoint + ".");
                // Raised outside the lock, once the connection stands.
                RoutingChange?.Invoke(this, EventArgs.Empty);
                // Returns only when the connection has closed.
                await Run(connection);
                lock (_lock)
                {
                    _outgoing.Remove(endpoint);
                }
                RoutingChange?.Invoke(this, EventArgs.Empty);
                // Waits a second before reconnecting, or returns at once on Dispose.
                await Delay(1000);
            }
        }

        private async Task Delay(int milliseconds)
        {
            try
            {
                await Task.Delay(milliseconds, _closing.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Reads the connection's frames until it closes, then forgets what was learnt through it.
        /// </summary>
        private async Task Run(Connection connection)
        {
            lock (_lock)
            {
                _connections.Add(connection);
            }
            try
            {
                // LongRunning because Receive blocks on synchronous reads for the whole
                // connection, which would otherwise hold a pool thread.
                await Task.Factory.StartNew(() => Receive(connection), TaskCreationOptions.LongRunning);
            }
            catch (Exception x)
            {
                Trace(Verbose && !_closing.IsCancellationRequested, "M5374-12: connection " + connection + " closed: " + x.Message);
            }
            // Closed on every end, including a bad frame kind or a failed read.
            connection.Close();
            lock (_lock)
            {
                _connections.Remove(connection);
                // Keys are copied first, as removing while enumerating the dictionary would throw.
                foreach (var address in _routes.Where(r => r.Value == connection).Select(r => r.Key).ToArray())
                {
                    _routes.Remove(address);
                }
                // Names learnt through this connection are withdrawn; this adapter's own
                // publications stay.
                _names.RemoveAll(n => n.From == connection);
            }
        }

        private void Receive(Connection connection)
        {
            var reader = connection.Reader;
            while (true)
            {
                // Ends only by exception; a peer closing the stream makes this read throw.
                var kind = reader.ReadByte();
                var sender = ReadAddress(reader);
                var recipient = ReadAddress(reader);
                var timestamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                var isrequest = reader.ReadBoolean();
                // Every frame with a sender teaches a route, including publish frames, whose
                // sender is the published address.
                if (sender != null)
                {
                    lock (_lock)
                    {
                        // The latest connection a sender used wins.
                        _routes[sender] = connection;
                    }
                }
                switch (kind)
                {
                    case RelayFrame:
                        // The body is an Int32 length followed by that many bytes.
                        var body = reader.ReadBytes(reader.ReadInt32());
                        // Passing the connection keeps the message from being sent back the way it
                        // came.
                        Send(new RelayMessage { Sender = sender, Recipient = recipient, Timestamp = timestamp, IsRequest = isrequest, Body = new MemoryStream(body) }, connection);
                        break;
                    case StatusFrame:
                        var requesttime = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                        var error = reader.ReadString();
                        Send(new ServiceStatusMessage { Sender = sender, Recipient = recipient, Timestamp = timestamp, IsRequest = isrequest, RequestTimestamp = requesttime, ErrorMessage = error }, connection);
                        break;
                    case PublishFrame:
                        var name = reader.ReadString();
                        lock (_lock)
                        {
                            // Republishing replaces, so a name and address pair keeps one entry,
                            // tied to the connection it came by last.
                            _names.RemoveAll(n => n.Name == name && n.Address.Equals(sender));
                            _names.Add((name, sender, connection));
                        }
                        Trace(Verbose, "M5374-13: " + name.Quote() + " published as " + sender + ".");
                        break;
                    case LookupFrame:
                        var found = LocalLookup(reader.ReadString());
                        // The reply carries the request's timestamp so the asker can find its
                        // entry in _lookups.
                        connection.Write(w =>
                        {
                            WriteHeader(w, LookupReplyFrame, LocalAddress, sender, timestamp, false);
                            // A count, then each address as a string.
                            w.Write(found.Length);
                            foreach (var address in found)
                            {
                                w.Write(address.ToString());
                            }
                        });
                        break;
                    case LookupReplyFrame:
                        var answer = new NetworkAddress[reader.ReadInt32()];
                        for (int i = 0; i < answer.Length; i++)
                        {
                            answer[i] = new NetworkAddress(reader.ReadString());
                        }
                        TaskCompletionSource<NetworkAddress[]> pending;
                        lock (_lock)
                        {
                            // No entry when the lookup already timed out or finished; the reply is
                            // then dropped.
                            _lookups.TryGetValue(timestamp.Ticks, out pending);
                        }
                        // TrySetResult ignores a second reply for the same ticks.
                        pending?.TrySetResult(answer);
                        break;
                    default:
                        // Throwing ends Receive, and Run then closes the connection.
                        throw new InvalidDataException("E5374-14: frame kind " + kind + " was not supported.");
                }
            }
        }

        private void WritePublish(Connection connection, string name, NetworkAddress address)
        {
            connection.Write(w =>
            {
                // The sender field carries the published address, which the portal stores under
                // the name; the recipient goes out empty.
                WriteHeader(w, PublishFrame, address, null, UniqueTimeSource.GetUniqueTime(), false);
                w.Write(name);
            });
        }

        private static void WriteMessage(BinaryWriter writer, Message message)
        {
            if (message is RelayMessage relay)
            {
                // The body is read before anything is written, so its length can prefix it.
                var body = ReadBody(relay.Body);
                WriteHeader(writer, RelayFrame, message.Sender, message.Recipient, message.Timestamp, message.IsRequest);
                writer.Write(body.Length);
                writer.Write(body);
            }
            else if (message is ServiceStatusMessage status)
            {
                WriteHeader(writer, StatusFrame, message.Sender, message.Recipient, message.Timestamp, message.IsRequest);
                writer.Write(status.RequestTimestamp.Ticks);
                // A null error is written as an empty string and read back as empty, not null.
                writer.Write(status.ErrorMessage ?? "");
            }
            else
            {
                throw new NotSupportedException("E5374-15: message [" + message + "] was not supported.");
            }
        }

        private static void WriteHeader(BinaryWriter writer, byte kind, NetworkAddress sender, NetworkAddress recipient, DateTime timestamp, bool isrequest)
        {
            writer.Write(kind);
            // A null address goes out as an empty string; ReadAddress turns it back into null.
            writer.Write(sender?.ToString() ?? "");
            writer.Write(recipient?.ToString() ?? "");
            // Only the ticks go out, not the Kind; the reader marks every time as UTC.
            writer.Write(timestamp.Ticks);
            writer.Write(isrequest);
        }

        private static NetworkAddress ReadAddress(BinaryReader reader)
        {
            var text = reader.ReadString();
            return text.Length == 0 ? null : new NetworkAddress(text);
        }

        private static byte[] ReadBody(Stream body)
        {
            if (body is MemoryStream ms)
            {
                // ToArray copies the whole buffer regardless of position.
                return ms.ToArray();
            }
            var copy = new MemoryStream();
            // A null body gives an empty array; other streams are read from their current position
            // to the end.
            body?.CopyTo(copy);
            return copy.ToArray();
        }

        private void Trace(bool condition, string message)
        {
            if (condition)
            {
                // {0,-30} pads the adapter's name to 30 characters, left-aligned.
                Log.Create(LogSeverity.network).WithHeader("[{0,-30}] {1}", this, message).Submit();
            }
        }

        /// <summary>
        /// One TCP connection; writes take its lock, so frames don't interleave.
        /// </summary>
        private class Connection
        {
            private readonly TcpClient _client;
            private readonly BinaryWriter _writer;

            public Connection(TcpClient client, string name)
            {
                _client = client;
                Name = name;
                // Reader and writer share one stream; reads run only on Receive's thread, writes
                // under the writer's lock.
                var stream = client.GetStream();
                _writer = new BinaryWriter(stream);
                Reader = new BinaryReader(stream);
            }

            public string Name { get; }

            public BinaryReader Reader { get; }

            public override string ToString()
            {
                return Name;
            }

            /// <summary>
            /// False when the connection failed; it is closed then.
            /// </summary>
            public bool Write(Action<BinaryWriter> write)
            {
                try
                {
                    // Publish, Send and replies from Receive may write from different threads; the
                    // lock keeps frames whole.
                    lock (_writer)
                    {
                        write(_writer);
                        // Flushed per frame so each goes out at once, not when the buffer fills.
                        _writer.Flush();
                    }
                    return true;
                }
                catch (Exception x) when (x is IOException || x is ObjectDisposedException || x is SocketException)
                {
                    // The connection is closed, so its Receive fails and Run cleans up the routes
                    // and names.
                    Log.Warning("W5374-16: connection " + Name + " write failed: " + x.Message);
                    Close();
                    return false;
                }
            }

            public void Close()
            {
                // Called from Write, Run and Dispose, so it may run more than once for one
                // connection.
                _client.Dispose();
            }
        }
    }
}
