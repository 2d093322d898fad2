/*
 * Plays the SIP server over a loopback UDP socket, sending hand-written SIP text and reading what
 * the client sends back. Static helpers pull headers and parameters out of message text. They also
 * build replies that copy a request's Vias, From, To, Call-ID and CSeq, new server requests and
 * SDP offers. Md5 gives the lowercase hex digest that the auth checks compare against.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CCVoice.Tests.SIP
{
    /// <summary>The SIP server's side, in plain UDP text on 127.0.0.1.</summary>
    sealed class SipPeer : IDisposable
    {
        readonly UdpClient udp;
        public readonly int Port;

        public SipPeer(int port)
        {
            Port = port;
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        }

        public void Send(string message, int toPort)
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, toPort));
        }

        /// <summary>The next message whose first line starts with firstLine (others are skipped); fails after 5 s.</summary>
        public string Receive(string firstLine, string cseqMethod = null)
        {
            // One deadline covers the whole loop, so skipped messages do not extend the 5 s wait.
            using var cts = new CancellationTokenSource(5000);
            while (true)
            {
                UdpReceiveResult r;
                // The cancelled receive throws OperationCanceledException, which becomes a test
                // failure naming the message that never came.
                try { r = udp.ReceiveAsync(cts.Token).AsTask().GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { throw new Xunit.Sdk.XunitException($"no '{firstLine}' within 5 s"); }
                var text = Encoding.UTF8.GetString(r.Buffer);
                // With cseqMethod set, the CSeq must also end in that method, for example BYE when
                // a 200 to BYE is wanted.
                if (text.StartsWith(firstLine) && (cseqMethod == null || Header(text, "CSeq").EndsWith(cseqMethod))) return text;
            }
        }

        /// <summary>
        /// Multiline anchors match the name only at a line start, and the lazy group before \r?$
        /// leaves out the trailing carriage return. An absent header gives an empty string.
        /// </summary>
        public static string Header(string message, string name) =>
            Regex.Match(message, $"^{name}:[ \t]*(.*?)\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value;

        /// <summary>
        /// This takes the value after name=, skipping an opening quote and stopping at a quote,
        /// comma or semicolon; nonce="77aa" gives 77aa.
        /// </summary>
        public static string Param(string header, string name) =>
            Regex.Match(header, $"{name}=\"?([^\",;]*)").Groups[1].Value;

        /// <summary>A response to request with its Vias, From, To (tagged), Call-ID and CSeq.</summary>
        public static string Reply(string request, string status, string extra = "", string body = "")
        {
            // Every Via line is copied in order, because a response travels back along the
            // request's Vias.
            var vias = string.Concat(request.Split("\r\n").Where(l => l.StartsWith("Via:")).Select(l => l + "\r\n"));
            var to = Header(request, "To");
            // A To without a tag gets tag=srv, which the outgoing-call test later expects in the
            // BYE.
            return $"SIP/2.0 {status}\r\n{vias}From: {Header(request, "From")}\r\nTo: {to}{(to.Contains("tag=") ? "" : ";tag=srv")}\r\n" +
                   $"Call-ID: {Header(request, "Call-ID")}\r\nCSeq: {Header(request, "CSeq")}\r\n{extra}" +
                   $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";
        }

        /// <summary>A request from the server (From user = fromUser) for number at toPort; toTag null for a new dialog.</summary>
        public string Request(string method, string fromUser, string number, string callId, int cseq, string toTag, int toPort, string body = "") =>
            $"{method} sip:{number}@127.0.0.1:{toPort} SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:{Port};branch=z9hG4bK{Guid.NewGuid():N};rport\r\n" +
            $"From: <sip:{fromUser}@127.0.0.1:{Port}>;tag=pbx\r\nTo: <sip:{number}@127.0.0.1>{(toTag == null ? "" : ";tag=" + toTag)}\r\n" +
            $"Call-ID: {callId}\r\nCSeq: {cseq} {method}\r\nContact: <sip:pbx@127.0.0.1:{Port}>\r\nMax-Forwards: 70\r\n" +
            $"{(body.Length > 0 ? "Content-Type: application/sdp\r\n" : "")}Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";

        /// <summary>
        /// The m-line lists the payloads in the order given, while the rtpmap lines always describe
        /// PCMA, PCMU and telephone-event.
        /// </summary>
        public static string Sdp(int rtpPort, string payloads) =>
            $"v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio {rtpPort} RTP/AVP {payloads}\r\n" +
            "a=rtpmap:8 PCMA/8000\r\na=rtpmap:0 PCMU/8000\r\na=rtpmap:101 telephone-event/8000\r\na=fmtp:101 0-16\r\n";

        /// <summary>
        /// The digest is lowercase hex, the form in which digest responses are written.
        /// </summary>
        public static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

        public void Dispose() => udp.Dispose();
    }
}
