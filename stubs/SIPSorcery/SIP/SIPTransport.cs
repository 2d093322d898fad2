// Stand-in for SIPSorcery's SIPTransport: owns the channels, parses what they receive, hands requests
// and responses to the matching transaction or raises the request event, and sends with trace events.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace SIPSorcery.SIP
{
    public class SIPTransport
    {
        private readonly List<SIPChannel> _channels = new();
        internal readonly ConcurrentDictionary<string, SIPTransaction> Transactions = new();
        internal readonly CancellationTokenSource Closing = new();

        public event Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task> SIPTransportRequestReceived;
        public event Action<SIPEndPoint, SIPEndPoint, SIPRequest> SIPRequestInTraceEvent;
        public event Action<SIPEndPoint, SIPEndPoint, SIPRequest> SIPRequestOutTraceEvent;
        public event Action<SIPEndPoint, SIPEndPoint, SIPResponse> SIPResponseInTraceEvent;
        public event Action<SIPEndPoint, SIPEndPoint, SIPResponse> SIPResponseOutTraceEvent;

        public void AddSIPChannel(List<SIPChannel> channels)
        {
            foreach (var channel in channels)
            {
                channel.MessageReceived = OnMessage;
                _channels.Add(channel);
            }
        }

        public void Shutdown()
        {
            Closing.Cancel();
            foreach (var c in _channels) c.Close();
            Transactions.Clear();
        }

        private SIPChannel Channel(SIPProtocolsEnum protocol) =>
            _channels.FirstOrDefault(c => c.Protocol == protocol) ?? _channels.First();

        /// <summary>The address and port this side is reached at from dst (for Via and Contact).</summary>
        public SIPEndPoint GetLocalEndPoint(SIPEndPoint dst)
        {
            var channel = Channel(dst.Protocol);
            var address = channel.ListeningIPEndPoint.Address;
            if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
            {
                using var probe = new Socket(dst.Address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                probe.Connect(dst.Address, dst.Port);
                address = ((IPEndPoint)probe.LocalEndPoint).Address;
            }
            return new SIPEndPoint(channel.Protocol, address, channel.Port);
        }

        internal Task SendRequestAsync(SIPEndPoint dst, SIPRequest req)
        {
            var channel = Channel(dst.Protocol);
            req.RemoteSIPEndPoint = dst;
            req.LocalSIPEndPoint = new SIPEndPoint(channel.Protocol, channel.ListeningIPEndPoint);
            SIPRequestOutTraceEvent?.Invoke(req.LocalSIPEndPoint, dst, req);
            return channel.SendAsync(dst.GetIPEndPoint(), req.GetBytes());
        }

        /// <summary>Sends back to where the request came from, else to the top Via's received/rport or sent-by.</summary>
        public Task SendResponseAsync(SIPResponse resp)
        {
            var dst = resp.RemoteSIPEndPoint;
            if (dst == null)
            {
                var via = resp.Header.Vias.First();
                var protocol = via.Transport.Equals("TCP", StringComparison.OrdinalIgnoreCase) ? SIPProtocolsEnum.tcp : SIPProtocolsEnum.udp;
                dst = new SIPEndPoint(protocol, IPAddress.Parse(via.Received ?? via.Host), via.RPort > 0 ? via.RPort : via.Port > 0 ? via.Port : 5060);
            }
            var channel = Channel(dst.Protocol);
            SIPResponseOutTraceEvent?.Invoke(new SIPEndPoint(channel.Protocol, channel.ListeningIPEndPoint), dst, resp);
            return channel.SendAsync(dst.GetIPEndPoint(), resp.GetBytes());
        }

        private void OnMessage(SIPChannel channel, SIPEndPoint remote, byte[] raw)
        {
            SIPMessage msg;
            try
            {
                msg = SIPMessage.Parse(raw, raw.Length, new SIPEndPoint(channel.Protocol, channel.ListeningIPEndPoint), remote);
            }
            catch (Exception)
            {
                return; // not a well-formed SIP message
            }
            if (msg == null || msg.Header.Vias.Count == 0) return;
            try
            {
                if (msg is SIPResponse resp)
                {
                    SIPResponseInTraceEvent?.Invoke(resp.LocalSIPEndPoint, remote, resp);
                    if (Transactions.TryGetValue(SIPTransaction.KeyOf(resp.Header.Vias[0].Branch, resp.Header.CSeqMethod), out var tx))
                        tx.GotResponse(resp);
                    return;
                }
                var req = (SIPRequest)msg;
                var via = req.Header.Vias[0];
                if (via.RPort == 0) via.RPort = remote.Port;
                if (via.RPort > 0 || via.Host != remote.Address.ToString()) via.Received = remote.Address.ToString();
                SIPRequestInTraceEvent?.Invoke(req.LocalSIPEndPoint, remote, req);

                var method = req.Method == SIPMethodsEnum.ACK || req.Method == SIPMethodsEnum.CANCEL ? SIPMethodsEnum.INVITE : req.Method;
                Transactions.TryGetValue(SIPTransaction.KeyOf(via.Branch, method), out var server);
                if (server == null && req.Method == SIPMethodsEnum.ACK)
                    server = Transactions.Values.OfType<UASInviteTransaction>().FirstOrDefault(t =>
                        t.TransactionRequest.Header.CallId == req.Header.CallId && t.TransactionRequest.Header.CSeq == req.Header.CSeq);
                if (server is UASInviteTransaction)
                    server.GotRequest(req);
                else if (req.Method == SIPMethodsEnum.CANCEL)
                    _ = SendResponseAsync(SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null));
                else
                    SIPTransportRequestReceived?.Invoke(req.LocalSIPEndPoint, remote, req);
            }
            catch (Exception)
            {
                // a fault in a handler must not stop the channel
            }
        }
    }
}
