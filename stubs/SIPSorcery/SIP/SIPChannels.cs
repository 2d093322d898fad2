// Stand-in for SIPSorcery's SIP channels: real UDP and TCP sockets carrying SIP text.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SIPSorcery.SIP
{
    public abstract class SIPChannel
    {
        internal IPEndPoint ListeningIPEndPoint { get; private protected set; }
        public int Port => ListeningIPEndPoint.Port;
        public abstract SIPProtocolsEnum Protocol { get; }
        /// <summary>set by the transport: (channel, remote, raw message)</summary>
        internal Action<SIPChannel, SIPEndPoint, byte[]> MessageReceived;
        protected readonly CancellationTokenSource _closing = new();

        /// <summary>
        /// Send failures are swallowed in these channels and the caller gets no result, unlike
        /// SIPSorcery's channels, whose SendAsync reports a SocketError.
        /// </summary>
        public abstract Task SendAsync(IPEndPoint destination, byte[] buffer);

        public virtual void Close() => _closing.Cancel();
    }

    public class SIPUDPChannel : SIPChannel
    {
        private readonly Socket _socket;
        public override SIPProtocolsEnum Protocol => SIPProtocolsEnum.udp;

        /// <summary>Binds at once; a port that is taken throws ApplicationException.</summary>
        public SIPUDPChannel(IPEndPoint endPoint)
        {
            _socket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                _socket.Bind(endPoint);
            }
            catch (SocketException ex)
            {
                _socket.Dispose();
                throw new ApplicationException($"SIP UDP channel could not bind {endPoint}: {ex.Message}", ex);
            }
            ListeningIPEndPoint = (IPEndPoint)_socket.LocalEndPoint;
            _ = ReceiveLoop();
        }

        private async Task ReceiveLoop()
        {
            var buffer = new byte[65535];
            EndPoint any = new IPEndPoint(ListeningIPEndPoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            while (!_closing.IsCancellationRequested)
            {
                try
                {
                    var r = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any, _closing.Token);
                    if (r.ReceivedBytes > 4)
                        MessageReceived?.Invoke(this, new SIPEndPoint(Protocol, (IPEndPoint)r.RemoteEndPoint), buffer.AsSpan(0, r.ReceivedBytes).ToArray());
                }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { /* e.g. an ICMP unreachable: keep listening */ }
            }
        }

        public override async Task SendAsync(IPEndPoint destination, byte[] buffer)
        {
            try
            {
                await _socket.SendToAsync(buffer, SocketFlags.None, destination);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        public override void Close()
        {
            base.Close();
            _socket.Dispose();
        }
    }

    public class SIPTCPChannel : SIPChannel
    {
        private readonly TcpListener _listener;
        private readonly ConcurrentDictionary<string, TcpClient> _connections = new();
        public override SIPProtocolsEnum Protocol => SIPProtocolsEnum.tcp;

        /// <summary>Listens at once; a port that is taken throws SocketException.</summary>
        public SIPTCPChannel(IPEndPoint endPoint)
        {
            _listener = new TcpListener(endPoint);
            _listener.Start();
            ListeningIPEndPoint = (IPEndPoint)_listener.LocalEndpoint;
            _ = AcceptLoop();
        }

        private async Task AcceptLoop()
        {
            while (!_closing.IsCancellationRequested)
            {
                try
                {
                    var client = await _listener.AcceptTcpClientAsync(_closing.Token);
                    _ = ReadLoop(client);
                }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { }
            }
        }

        /// <summary>Reads a stream of SIP messages, each cut at its Content-Length.</summary>
        private async Task ReadLoop(TcpClient client)
        {
            var remote = (IPEndPoint)client.Client.RemoteEndPoint;
            _connections[remote.ToString()] = client;
            var pending = new List<byte>();
            var buffer = new byte[8192];
            try
            {
                var stream = client.GetStream();
                while (!_closing.IsCancellationRequested)
                {
                    int n = await stream.ReadAsync(buffer, _closing.Token);
                    if (n == 0) break;
                    pending.AddRange(buffer.Take(n));
                    while (true)
                    {
                        while (pending.Count > 0 && (pending[0] == '\r' || pending[0] == '\n')) pending.RemoveAt(0);
                        string text = Encoding.UTF8.GetString(pending.ToArray());
                        int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                        if (end < 0) break;
                        int headBytes = Encoding.UTF8.GetByteCount(text.Substring(0, end + 4));
                        int length = 0;
                        foreach (var line in text.Substring(0, end).Split("\r\n"))
                        {
                            int c = line.IndexOf(':');
                            string name = c > 0 ? line.Substring(0, c).Trim().ToLowerInvariant() : "";
                            if (name == "content-length" || name == "l") length = int.Parse(line.Substring(c + 1).Trim());
                        }
                        if (pending.Count < headBytes + length) break;
                        var message = pending.Take(headBytes + length).ToArray();
                        pending.RemoveRange(0, headBytes + length);
                        MessageReceived?.Invoke(this, new SIPEndPoint(Protocol, remote), message);
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                _connections.TryRemove(remote.ToString(), out _);
                client.Dispose();
            }
        }

        public override async Task SendAsync(IPEndPoint destination, byte[] buffer)
        {
            try
            {
                if (!_connections.TryGetValue(destination.ToString(), out var client))
                {
                    client = new TcpClient(destination.AddressFamily);
                    await client.ConnectAsync(destination);
                    _ = ReadLoop(client);
                }
                await client.GetStream().WriteAsync(buffer);
            }
            catch (SocketException) { }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        public override void Close()
        {
            base.Close();
            _listener.Stop();
            foreach (var c in _connections.Values) c.Dispose();
        }
    }
}
