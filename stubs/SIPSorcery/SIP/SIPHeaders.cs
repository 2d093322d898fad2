// Stand-in for SIPSorcery's SIP header classes: Via, From, To, Contact, digest authentication and the header set.
using System.Security.Cryptography;
using System.Text;

namespace SIPSorcery.SIP
{
    internal static class HeaderText
    {
        /// <summary>Splits on a separator outside quotes and angle brackets.</summary>
        public static List<string> Split(string value, char sep)
        {
            var parts = new List<string>();
            bool quoted = false;
            int angle = 0, start = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '"') quoted = !quoted;
                else if (!quoted && c == '<') angle++;
                else if (!quoted && c == '>') angle--;
                else if (!quoted && angle == 0 && c == sep)
                {
                    parts.Add(value.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            parts.Add(value.Substring(start).Trim());
            return parts.Where(p => p.Length > 0).ToList();
        }

        /// <summary>["Name"] &lt;uri&gt;;params or uri;params → (name, uri, params as name → value).</summary>
        public static (string name, SIPURI uri, List<KeyValuePair<string, string>> prms) ParseNameAddr(string value)
        {
            value = value.Trim();
            string name = null, uriText, rest;
            int lt = value.IndexOf('<');
            if (lt >= 0)
            {
                int gt = value.IndexOf('>', lt);
                name = value.Substring(0, lt).Trim().Trim('"');
                uriText = value.Substring(lt + 1, gt - lt - 1);
                rest = value.Substring(gt + 1);
            }
            else
            {
                int semi = value.IndexOf(';');
                uriText = semi < 0 ? value : value.Substring(0, semi);
                rest = semi < 0 ? "" : value.Substring(semi);
            }
            return (string.IsNullOrEmpty(name) ? null : name, SIPURI.ParseSIPURI(uriText), ParseParams(rest));
        }

        public static List<KeyValuePair<string, string>> ParseParams(string text) =>
            Split(text, ';').Select(p =>
            {
                int eq = p.IndexOf('=');
                return eq < 0 ? new KeyValuePair<string, string>(p, null)
                              : new KeyValuePair<string, string>(p.Substring(0, eq).Trim(), p.Substring(eq + 1).Trim());
            }).ToList();

        public static string Param(List<KeyValuePair<string, string>> prms, string key) =>
            prms.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;

        public static string NameAddr(string name, SIPURI uri, string tag) =>
            $"{(string.IsNullOrEmpty(name) ? "" : $"\"{name}\" ")}<{uri}>{(tag == null ? "" : ";tag=" + tag)}";
    }

    public class SIPViaHeader
    {
        public string Transport = "UDP";
        public string Host;
        public int Port;
        public string Branch;
        public string Received;
        /// <summary>-1 absent, 0 asked for (no value), else the source port.</summary>
        public int RPort = 0;

        public SIPViaHeader(SIPEndPoint sentBy, string branch)
        {
            Transport = sentBy.Protocol.ToString().ToUpperInvariant();
            Host = sentBy.Address.ToString();
            Port = sentBy.Port;
            Branch = branch;
        }

        private SIPViaHeader() { }

        internal static SIPViaHeader Parse(string value)
        {
            var via = new SIPViaHeader();
            var prms = HeaderText.Split(value, ';');
            var sent = prms[0].Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
            via.Transport = sent[0].Substring(sent[0].LastIndexOf('/') + 1);
            string hostPort = sent[1].Trim();
            int colon = hostPort.LastIndexOf(':');
            if (colon > 0 && !hostPort.EndsWith("]"))
            {
                via.Host = hostPort.Substring(0, colon);
                via.Port = int.Parse(hostPort.Substring(colon + 1));
            }
            else via.Host = hostPort;
            var list = HeaderText.ParseParams(string.Join(";", prms.Skip(1)));
            via.Branch = HeaderText.Param(list, "branch");
            via.Received = HeaderText.Param(list, "received");
            via.RPort = list.Any(p => p.Key == "rport") ? int.TryParse(HeaderText.Param(list, "rport"), out int rp) ? rp : 0 : -1;
            return via;
        }

        public override string ToString() =>
            $"SIP/2.0/{Transport} {Host}{(Port > 0 ? ":" + Port : "")}" +
            $"{(RPort < 0 ? "" : RPort == 0 ? ";rport" : ";rport=" + RPort)}" +
            $"{(Received == null ? "" : ";received=" + Received)};branch={Branch}";
    }

    public class SIPFromHeader
    {
        public string FromName;
        public SIPURI FromURI;
        public string FromTag;

        public SIPFromHeader(string name, SIPURI uri, string tag)
        {
            FromName = name;
            FromURI = uri;
            FromTag = tag;
        }

        internal static SIPFromHeader ParseFromHeader(string value)
        {
            var (name, uri, prms) = HeaderText.ParseNameAddr(value);
            return new SIPFromHeader(name, uri, HeaderText.Param(prms, "tag"));
        }

        public override string ToString() => HeaderText.NameAddr(FromName, FromURI, FromTag);
    }

    public class SIPToHeader
    {
        public string ToName;
        public SIPURI ToURI;
        public string ToTag;

        public SIPToHeader(string name, SIPURI uri, string tag)
        {
            ToName = name;
            ToURI = uri;
            ToTag = tag;
        }

        internal static SIPToHeader ParseToHeader(string value)
        {
            var (name, uri, prms) = HeaderText.ParseNameAddr(value);
            return new SIPToHeader(name, uri, HeaderText.Param(prms, "tag"));
        }

        public override string ToString() => HeaderText.NameAddr(ToName, ToURI, ToTag);
    }

    public class SIPContactHeader
    {
        public SIPURI ContactURI;
        /// <summary>the contact's expires parameter, -1 when absent</summary>
        public int Expires = -1;

        public SIPContactHeader(SIPURI uri) => ContactURI = uri;

        internal static SIPContactHeader Parse(string value)
        {
            var (_, uri, prms) = HeaderText.ParseNameAddr(value);
            return new SIPContactHeader(uri) { Expires = int.TryParse(HeaderText.Param(prms, "expires"), out int e) ? e : -1 };
        }

        public override string ToString() => $"<{ContactURI}>{(Expires >= 0 ? ";expires=" + Expires : "")}";
    }

    /// <summary>WWW-Authenticate / Proxy-Authenticate challenges and the Authorization / Proxy-Authorization answers (digest, MD5).</summary>
    public class SIPAuthenticationHeader
    {
        /// <summary>the header name, e.g. "WWW-Authenticate"</summary>
        public string HeaderName;
        public string Realm, Nonce, Opaque, Algorithm, Qop, Username, Uri, Response, Cnonce, NonceCount;

        internal static SIPAuthenticationHeader Parse(string headerName, string value)
        {
            var h = new SIPAuthenticationHeader { HeaderName = headerName };
            string body = value.Trim();
            if (body.StartsWith("Digest", StringComparison.OrdinalIgnoreCase)) body = body.Substring(6);
            foreach (var part in HeaderText.Split(body, ','))
            {
                int eq = part.IndexOf('=');
                if (eq < 0) continue;
                string v = part.Substring(eq + 1).Trim().Trim('"');
                switch (part.Substring(0, eq).Trim().ToLowerInvariant())
                {
                    case "realm": h.Realm = v; break;
                    case "nonce": h.Nonce = v; break;
                    case "opaque": h.Opaque = v; break;
                    case "algorithm": h.Algorithm = v; break;
                    case "qop": h.Qop = v; break;
                }
            }
            return h;
        }

        /// <summary>The answer to this challenge for a request: MD5 digest, with qop=auth when the challenge offers it.</summary>
        public SIPAuthenticationHeader Answer(SIPMethodsEnum method, string uri, string username, string password)
        {
            var a = new SIPAuthenticationHeader
            {
                HeaderName = HeaderName.StartsWith("Proxy", StringComparison.OrdinalIgnoreCase) ? "Proxy-Authorization" : "Authorization",
                Realm = Realm, Nonce = Nonce, Opaque = Opaque, Algorithm = "MD5", Username = username, Uri = uri,
            };
            string ha1 = MD5Hex($"{username}:{Realm}:{password}");
            string ha2 = MD5Hex($"{method}:{uri}");
            bool qopAuth = Qop != null && Qop.Split(',').Any(q => q.Trim().Equals("auth", StringComparison.OrdinalIgnoreCase));
            if (qopAuth)
            {
                a.Qop = "auth";
                a.NonceCount = "00000001";
                a.Cnonce = Guid.NewGuid().ToString("N").Substring(0, 16);
                a.Response = MD5Hex($"{ha1}:{Nonce}:{a.NonceCount}:{a.Cnonce}:auth:{ha2}");
            }
            else a.Response = MD5Hex($"{ha1}:{Nonce}:{ha2}");
            return a;
        }

        private static string MD5Hex(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

        public override string ToString()
        {
            var sb = new StringBuilder("Digest ");
            void Add(string k, string v, bool quote = true)
            {
                if (v == null) return;
                if (sb.Length > 7) sb.Append(',');
                sb.Append(k).Append('=').Append(quote ? $"\"{v}\"" : v);
            }
            Add("username", Username);
            Add("realm", Realm);
            Add("nonce", Nonce);
            Add("uri", Uri);
            Add("response", Response);
            Add("algorithm", Algorithm, false);
            Add("cnonce", Cnonce);
            Add("nc", NonceCount, false);
            Add("qop", Qop, Response == null);
            Add("opaque", Opaque);
            return sb.ToString();
        }
    }

    public class SIPHeader
    {
        public List<SIPViaHeader> Vias = new();
        public SIPFromHeader From;
        public SIPToHeader To;
        public string CallId;
        public int CSeq;
        public SIPMethodsEnum CSeqMethod;
        public List<SIPContactHeader> Contact = new();
        public int MaxForwards = -1;
        /// <summary>-1 when absent</summary>
        public int Expires = -1;
        public SIPAuthenticationHeader AuthenticationHeader;
        public string UserAgent;
        public string ContentType;
        public int ContentLength;
        /// <summary>other headers, kept as "Name: value"</summary>
        public List<string> UnknownHeaders = new();

        internal static SIPHeader ParseSIPHeaders(IEnumerable<string> lines)
        {
            var h = new SIPHeader();
            foreach (var line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                switch (name.ToLowerInvariant())
                {
                    case "via": case "v": h.Vias.AddRange(HeaderText.Split(value, ',').Select(SIPViaHeader.Parse)); break;
                    case "from": case "f": h.From = SIPFromHeader.ParseFromHeader(value); break;
                    case "to": case "t": h.To = SIPToHeader.ParseToHeader(value); break;
                    case "call-id": case "i": h.CallId = value; break;
                    case "cseq":
                        var cs = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        h.CSeq = int.Parse(cs[0]);
                        h.CSeqMethod = SIPRequest.ParseMethod(cs[1]);
                        break;
                    case "contact": case "m":
                        if (value != "*") h.Contact.AddRange(HeaderText.Split(value, ',').Select(SIPContactHeader.Parse));
                        break;
                    case "max-forwards": h.MaxForwards = int.Parse(value); break;
                    case "expires": h.Expires = int.TryParse(value, out int e) ? e : -1; break;
                    case "www-authenticate": case "proxy-authenticate":
                        h.AuthenticationHeader = SIPAuthenticationHeader.Parse(name, value);
                        break;
                    case "user-agent": h.UserAgent = value; break;
                    case "content-type": case "c": h.ContentType = value; break;
                    case "content-length": case "l": h.ContentLength = int.Parse(value); break;
                    // Route, Record-Route and every other header not matched above are kept here
                    // as raw "Name: value" text, whereas SIPSorcery parses Route and Record-Route
                    // into route sets on the header.
                    default: h.UnknownHeaders.Add($"{name}: {value}"); break;
                }
            }
            return h;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var via in Vias) sb.Append($"Via: {via}\r\n");
            sb.Append($"From: {From}\r\nTo: {To}\r\nCall-ID: {CallId}\r\nCSeq: {CSeq} {CSeqMethod}\r\n");
            if (Contact.Count > 0) sb.Append($"Contact: {string.Join(",", Contact)}\r\n");
            if (MaxForwards >= 0) sb.Append($"Max-Forwards: {MaxForwards}\r\n");
            if (Expires >= 0) sb.Append($"Expires: {Expires}\r\n");
            if (AuthenticationHeader != null) sb.Append($"{AuthenticationHeader.HeaderName}: {AuthenticationHeader}\r\n");
            if (UserAgent != null) sb.Append($"User-Agent: {UserAgent}\r\n");
            foreach (var u in UnknownHeaders) sb.Append(u).Append("\r\n");
            if (ContentType != null) sb.Append($"Content-Type: {ContentType}\r\n");
            sb.Append($"Content-Length: {ContentLength}\r\n");
            return sb.ToString();
        }
    }
}
