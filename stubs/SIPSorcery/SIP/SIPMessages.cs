// Stand-in for SIPSorcery's SIPRequest / SIPResponse: parsing from and serialising to SIP text.
using System.Text;

namespace SIPSorcery.SIP
{
    public abstract class SIPMessage
    {
        public SIPHeader Header = new();
        public string Body;
        /// <summary>where the message came from (received) or goes to (sent)</summary>
        public SIPEndPoint RemoteSIPEndPoint;
        public SIPEndPoint LocalSIPEndPoint;

        protected abstract string FirstLine { get; }

        public byte[] GetBytes()
        {
            var body = Body == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(Body);
            Header.ContentLength = body.Length;
            var head = Encoding.UTF8.GetBytes($"{FirstLine}\r\n{Header}\r\n");
            return head.Concat(body).ToArray();
        }

        /// <summary>Parses one SIP message; null when the text is not a SIP message.</summary>
        internal static SIPMessage Parse(byte[] buffer, int count, SIPEndPoint local, SIPEndPoint remote)
        {
            string text = Encoding.UTF8.GetString(buffer, 0, count);
            int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string head = end < 0 ? text : text.Substring(0, end);
            string body = end < 0 ? "" : text.Substring(end + 4);
            var lines = new List<string>();
            foreach (var line in head.Split("\r\n"))
            {
                if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t') && lines.Count > 0) lines[^1] += " " + line.Trim();
                else if (line.Length > 0) lines.Add(line);
            }
            if (lines.Count == 0) return null;
            var first = lines[0].Split(' ', 3);
            if (first.Length < 3) return null;
            SIPMessage msg;
            if (first[0] == SIPConstants.SIP_VERSION)
                msg = new SIPResponse((SIPResponseStatusCodesEnum)int.Parse(first[1]), first[2]);
            else if (first[2] == SIPConstants.SIP_VERSION)
                msg = new SIPRequest(SIPRequest.ParseMethod(first[0]), SIPURI.ParseSIPURI(first[1]));
            else return null;
            msg.Header = SIPHeader.ParseSIPHeaders(lines.Skip(1));
            if (msg.Header.ContentLength > 0)
                msg.Body = Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(body).Take(msg.Header.ContentLength).ToArray());
            msg.LocalSIPEndPoint = local;
            msg.RemoteSIPEndPoint = remote;
            return msg;
        }
    }

    public class SIPRequest : SIPMessage
    {
        public SIPMethodsEnum Method;
        public SIPURI URI;
        /// <summary>the To tag this side puts on its responses to this request</summary>
        internal string ResponseToTag;

        public SIPRequest(SIPMethodsEnum method, SIPURI uri)
        {
            Method = method;
            URI = uri;
        }

        public string StatusLine => $"{Method} {URI} {SIPConstants.SIP_VERSION}";
        protected override string FirstLine => StatusLine;

        internal static SIPMethodsEnum ParseMethod(string text) =>
            Enum.TryParse<SIPMethodsEnum>(text.Trim(), false, out var m) ? m : SIPMethodsEnum.UNKNOWN;

        /// <summary>A new out-of-dialog request from localEP: fresh Via branch, Call-ID and From tag, CSeq 1, Contact at localEP.</summary>
        public static SIPRequest GetRequest(SIPMethodsEnum method, SIPURI uri, SIPToHeader to, SIPFromHeader from, SIPEndPoint localEP)
        {
            var req = new SIPRequest(method, uri);
            req.Header.Vias.Add(new SIPViaHeader(localEP, SIPConstants.NewBranch()));
            req.Header.From = from;
            from.FromTag ??= SIPConstants.NewTag();
            req.Header.To = to;
            req.Header.CallId = SIPConstants.NewCallId();
            req.Header.CSeq = 1;
            req.Header.CSeqMethod = method;
            req.Header.MaxForwards = 70;
            req.Header.Contact.Add(new SIPContactHeader(new SIPURI(from.FromURI.User, $"{localEP.Address}:{localEP.Port}")));
            req.Header.UserAgent = SIPConstants.USER_AGENT;
            return req;
        }
    }

    public class SIPResponse : SIPMessage
    {
        public SIPResponseStatusCodesEnum Status;
        public string ReasonPhrase;

        public SIPResponse(SIPResponseStatusCodesEnum status, string reason)
        {
            Status = status;
            ReasonPhrase = string.IsNullOrEmpty(reason) ? SIPConstants.Reason((int)status) : reason;
        }

        public int StatusCode => (int)Status;
        public string ShortDescription => $"{StatusCode} {ReasonPhrase}";
        protected override string FirstLine => $"{SIPConstants.SIP_VERSION} {StatusCode} {ReasonPhrase}";

        /// <summary>A response to req: its Vias, From, To (with this side's tag above 100), Call-ID and CSeq, going back where req came from.</summary>
        public static SIPResponse GetResponse(SIPRequest req, SIPResponseStatusCodesEnum status, string reason)
        {
            var resp = new SIPResponse(status, reason);
            var h = req.Header;
            resp.Header.Vias.AddRange(h.Vias);
            resp.Header.From = h.From;
            string toTag = h.To?.ToTag;
            if (toTag == null && status != SIPResponseStatusCodesEnum.Trying)
                toTag = req.ResponseToTag ??= SIPConstants.NewTag();
            resp.Header.To = h.To == null ? null : new SIPToHeader(h.To.ToName, h.To.ToURI, toTag);
            resp.Header.CallId = h.CallId;
            resp.Header.CSeq = h.CSeq;
            resp.Header.CSeqMethod = h.CSeqMethod;
            resp.Header.UserAgent = SIPConstants.USER_AGENT;
            resp.RemoteSIPEndPoint = req.RemoteSIPEndPoint;
            resp.LocalSIPEndPoint = req.LocalSIPEndPoint;
            return resp;
        }
    }
}
