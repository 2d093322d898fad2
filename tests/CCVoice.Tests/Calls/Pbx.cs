using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace CCVoice.Tests.Calls;

/// <summary>The SIP server's side of the device's calls, in plain UDP text on 127.0.0.1.</summary>
sealed class Pbx : IDisposable
{
    readonly UdpClient udp;
    public readonly int Port;

    public Pbx(int port)
    {
        Port = port;
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
    }

    public void Send(string message, int toPort)
    {
        var bytes = Encoding.UTF8.GetBytes(message);
        udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, toPort));
    }

    /// <summary>The next message whose first line starts with firstLine (others are skipped), or null after the timeout.</summary>
    public string Receive(string firstLine, int timeoutMs = 5000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        while (true)
        {
            UdpReceiveResult r;
            try { r = udp.ReceiveAsync(cts.Token).AsTask().GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { return null; }
            var text = Encoding.UTF8.GetString(r.Buffer);
            if (text.StartsWith(firstLine)) return text;
        }
    }

    public static string Header(string message, string name) =>
        Regex.Match(message, $"^{name}:[ \t]*(.*?)\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value;

    /// <summary>The user part of a name-addr header (From, To).</summary>
    public static string User(string message, string name) => Regex.Match(Header(message, name), "sip:([^@>;]*)@").Groups[1].Value;

    /// <summary>A response to request with its Vias, From, To (tagged), Call-ID and CSeq.</summary>
    public string Reply(string request, string status, string body = "")
    {
        var vias = string.Concat(request.Split("\r\n").Where(l => l.StartsWith("Via:")).Select(l => l + "\r\n"));
        var to = Header(request, "To");
        return $"SIP/2.0 {status}\r\n{vias}From: {Header(request, "From")}\r\nTo: {to}{(to.Contains("tag=") ? "" : ";tag=pbx")}\r\n" +
               $"Call-ID: {Header(request, "Call-ID")}\r\nCSeq: {Header(request, "CSeq")}\r\nContact: <sip:pbx@127.0.0.1:{Port}>\r\n" +
               $"{(body.Length > 0 ? "Content-Type: application/sdp\r\n" : "")}Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";
    }

    /// <summary>A request from the server to the device at toPort: a new INVITE (toTag null), or inside its dialog.</summary>
    public string Request(string method, string fromUser, string number, string callId, int cseq, string toTag, int toPort, string userAgent = null, string body = "") =>
        $"{method} sip:{number}@127.0.0.1:{toPort} SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:{Port};branch=z9hG4bK{Guid.NewGuid():N}\r\n" +
        $"From: <sip:{fromUser}@127.0.0.1:{Port}>;tag=pbx\r\nTo: <sip:{number}@127.0.0.1>{(toTag == null ? "" : ";tag=" + toTag)}\r\n" +
        $"Call-ID: {callId}\r\nCSeq: {cseq} {method}\r\nContact: <sip:pbx@127.0.0.1:{Port}>\r\nMax-Forwards: 70\r\n" +
        $"{(userAgent == null ? "" : $"User-Agent: {userAgent}\r\n")}{(body.Length > 0 ? "Content-Type: application/sdp\r\n" : "")}" +
        $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";

    /// <summary>A BYE for the dialog of an INVITE the device sent and this server answered.</summary>
    public string ByeFor(string invite, int toPort) =>
        $"BYE sip:{User(invite, "From")}@127.0.0.1:{toPort} SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:{Port};branch=z9hG4bK{Guid.NewGuid():N}\r\n" +
        $"From: {Header(invite, "To")};tag=pbx\r\nTo: {Header(invite, "From")}\r\nCall-ID: {Header(invite, "Call-ID")}\r\nCSeq: 1 BYE\r\n" +
        "Max-Forwards: 70\r\nContent-Length: 0\r\n\r\n";

    public static string Sdp(int rtpPort) =>
        $"v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio {rtpPort} RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\n";

    public void Dispose() => udp.Dispose();
}
