// Stand-in for SIPSorcery's SIPURI, SIPEndPoint and SIPDns (IP literal or host name lookup, no SRV).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace SIPSorcery.SIP
{
    /// <summary>sip:user@host[:port][;params]</summary>
    public class SIPURI
    {
        public string Scheme = "sip";
        public string User;
        /// <summary>host or host:port</summary>
        public string Host;
        /// <summary>";a=b;c" as written, or empty</summary>
        public string Parameters = "";

        public SIPURI(string user, string host)
        {
            User = user;
            Host = host;
        }

        public static SIPURI ParseSIPURI(string text)
        {
            text = text.Trim().Trim('<', '>');
            int colon = text.IndexOf(':');
            if (colon < 0 || !text.StartsWith("sip", StringComparison.OrdinalIgnoreCase))
                throw new FormatException($"Not a SIP URI: {text}");
            var uri = new SIPURI(null, null) { Scheme = text.Substring(0, colon).ToLowerInvariant() };
            string rest = text.Substring(colon + 1);
            int q = rest.IndexOf('?');
            if (q >= 0) rest = rest.Substring(0, q);
            int at = rest.LastIndexOf('@');
            if (at >= 0)
            {
                uri.User = rest.Substring(0, at).Split(':')[0];
                rest = rest.Substring(at + 1);
            }
            int semi = rest.IndexOf(';');
            if (semi >= 0)
            {
                uri.Parameters = rest.Substring(semi);
                rest = rest.Substring(0, semi);
            }
            uri.Host = rest;
            return uri;
        }

        public string HostName => SplitHost().host;
        public int Port => SplitHost().port;

        public SIPProtocolsEnum Protocol =>
            Parameters.Contains("transport=tcp", StringComparison.OrdinalIgnoreCase) ? SIPProtocolsEnum.tcp : SIPProtocolsEnum.udp;

        private (string host, int port) SplitHost()
        {
            if (Host.StartsWith("["))
            {
                int end = Host.IndexOf(']');
                string h = Host.Substring(1, end - 1);
                return (h, Host.Length > end + 2 ? int.Parse(Host.Substring(end + 2)) : 5060);
            }
            int c = Host.LastIndexOf(':');
            return c > 0 ? (Host.Substring(0, c), int.Parse(Host.Substring(c + 1))) : (Host, 5060);
        }

        public override string ToString() => $"{Scheme}:{(string.IsNullOrEmpty(User) ? "" : User + "@")}{Host}{Parameters}";
    }

    public class SIPEndPoint
    {
        public SIPProtocolsEnum Protocol { get; }
        public IPAddress Address { get; }
        public int Port { get; }

        public SIPEndPoint(SIPProtocolsEnum protocol, IPAddress address, int port)
        {
            Protocol = protocol;
            Address = address;
            Port = port;
        }

        public SIPEndPoint(SIPProtocolsEnum protocol, IPEndPoint ep) : this(protocol, ep.Address, ep.Port) { }

        public IPEndPoint GetIPEndPoint() => new IPEndPoint(Address, Port);

        public override string ToString() =>
            $"{Protocol}:{(Address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{Address}]" : Address.ToString())}:{Port}";
    }

    public static class SIPDns
    {
        private static readonly ConcurrentDictionary<string, IPAddress> _cache = new();

        /// <summary>IP literal at once, else a host name resolved earlier by ResolveAsync; null otherwise.</summary>
        public static SIPEndPoint ResolveFromCache(SIPURI uri, bool preferIPv6)
        {
            if (IPAddress.TryParse(uri.HostName, out var ip))
                return new SIPEndPoint(uri.Protocol, ip, uri.Port);
            return _cache.TryGetValue(uri.HostName.ToLowerInvariant(), out ip) ? new SIPEndPoint(uri.Protocol, ip, uri.Port) : null;
        }

        public static async Task<SIPEndPoint> ResolveAsync(SIPURI uri, bool preferIPv6)
        {
            var cached = ResolveFromCache(uri, preferIPv6);
            if (cached != null) return cached;
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(uri.HostName);
                // The preferIPv6 argument is ignored in this stub and an IPv4 address is always
                // taken when the name has one, unlike SIPSorcery, which uses it to look up IPv6
                // first.
                var ip = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
                if (ip == null) return null;
                _cache[uri.HostName.ToLowerInvariant()] = ip;
                return new SIPEndPoint(uri.Protocol, ip, uri.Port);
            }
            catch (SocketException)
            {
                return null;
            }
        }
    }
}
