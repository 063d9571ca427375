using System.Net.WebSockets;
using Communication.Server.HTTP.Abstract;

namespace Communication.Server.HTTP.WebSockets
{
    /// <summary>
    /// A WebSocket connection as a stream of messages: WaitForFrame waits for the next message,
    /// reading gives its bytes and then 0, writing gathers one message that FlushAsync sends as
    /// text. The framing is the framework's.
    /// </summary>
    public class WebSocketProtocol : Stream
    {
        private readonly IRawSocketContext _context;

        private readonly WebSocket _socket;

        private readonly byte[] _buffer = new byte[16 * 1024];

        private int _offset;

        private int _count;

        private bool _endofmessage = true;

        private bool _waiting;

        private MemoryStream _outgoing = new MemoryStream();

        public WebSocketProtocol(IRawSocketContext context)
        {
            _context = context;
            _socket = WebSocket.CreateFromStream(context.Stream, isServer: true, subProtocol: null, keepAliveInterval: WebSocket.DefaultKeepAliveInterval);
        }

        /// <summary>
        /// One wait at a time: the frame is read into the one buffer that Read then serves.
        /// </summary>
        public async Task<WebSocketFrameInfo> WaitForFrame()
        {
            if (_waiting)
            {
                throw new InvalidOperationException("E5303-02: a frame was already awaited.");
            }
            _waiting = true;
            WebSocketReceiveResult result;
            try
            {
                result = await _socket.ReceiveAsync(new ArraySegment<byte>(_buffer), CancellationToken.None);
            }
            finally
            {
                _waiting = false;
            }
            _offset = 0;
            _count = result.Count;
            _endofmessage = result.EndOfMessage;
            return new WebSocketFrameInfo { Code = result.MessageType == WebSocketMessageType.Close ? WebSocketCode.Close : WebSocketCode.Terminal };
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (_count == 0 && !_endofmessage)
            {
                WebSocketReceiveResult result = await _socket.ReceiveAsync(new ArraySegment<byte>(_buffer), cancellationToken);
                _offset = 0;
                _count = result.Count;
                _endofmessage = result.EndOfMessage;
            }
            int n = Math.Min(count, _count);
            Array.Copy(_buffer, _offset, buffer, offset, n);
            _offset += n;
            _count -= n;
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _outgoing.Write(buffer, offset, count);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            _outgoing.Write(buffer, offset, count);
            return Task.CompletedTask;
        }

        public override void Flush()
        {
            FlushAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        public override async Task FlushAsync(CancellationToken cancellationToken)
        {
            byte[] message = _outgoing.ToArray();
            _outgoing = new MemoryStream();
            await _socket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Text, true, cancellationToken);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
                    {
                        _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).GetAwaiter().GetResult();
                    }
                }
                finally
                {
                    _socket.Dispose();
                    _context.Stream.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
