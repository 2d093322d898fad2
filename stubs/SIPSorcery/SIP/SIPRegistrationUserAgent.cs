// Stand-in for SIPSorcery's SIPRegistrationUserAgent: REGISTER with digest authentication, refreshed before expiry.
namespace SIPSorcery.SIP
{
    public class SIPRegistrationUserAgent
    {
        private readonly SIPTransport _transport;
        private readonly string _user, _password;
        private readonly SIPURI _server;
        private readonly int _expiry;
        private readonly bool _useServerExpiry;
        private readonly string _callId = SIPConstants.NewCallId();
        private readonly string _fromTag = SIPConstants.NewTag();
        private int _cseq;
        private volatile bool _stopped;
        private readonly CancellationTokenSource _stop = new();
        private SIPEndPoint _serverEP;

        public bool IsRegistered { get; private set; }

        /// <summary>(registered, message) after each attempt: true on 200, false on refusal or timeout</summary>
        public event Action<bool, string> RegistrationStateChanged;

        /// <param name="server">host or host:port</param>
        /// <param name="useServerExpiry">send no Expires and refresh by what the server grants; else ask for expiry and refresh by it</param>
        public SIPRegistrationUserAgent(SIPTransport transport, string user, string password, string server, int expiry, bool useServerExpiry)
        {
            _transport = transport;
            _user = user;
            _password = password;
            _server = new SIPURI(null, server);
            _expiry = expiry;
            _useServerExpiry = useServerExpiry;
        }

        public void Start() => _ = Task.Run(Loop);

        /// <summary>Stops refreshing; unregister sends a REGISTER with Expires 0 when registered.</summary>
        public void Stop(bool unregister)
        {
            if (_stopped) return;
            _stopped = true;
            _stop.Cancel();
            if (unregister && IsRegistered && _serverEP != null)
                _ = Register(_serverEP, 0);
            IsRegistered = false;
        }

        private async Task Loop()
        {
            while (!_stopped && !_transport.Closing.IsCancellationRequested)
            {
                int wait = Math.Min(30, Math.Max(_expiry, 1));
                string message;
                try
                {
                    _serverEP = SIPDns.ResolveFromCache(_server, false) ?? await SIPDns.ResolveAsync(_server, false);
                    var resp = _serverEP == null ? null : await Register(_serverEP, _useServerExpiry ? -1 : _expiry);
                    if (_stopped) break;
                    if (resp?.Status == SIPResponseStatusCodesEnum.Ok)
                    {
                        int granted = GrantedExpiry(resp);
                        int interval = _useServerExpiry || granted < _expiry ? granted : _expiry;
                        wait = Math.Max(1, interval * 9 / 10);
                        IsRegistered = true;
                        message = $"registered for {granted} s";
                    }
                    else
                    {
                        IsRegistered = false;
                        message = _serverEP == null ? $"cannot resolve {_server.Host}" : resp == null ? "no response" : resp.ShortDescription;
                    }
                }
                catch (Exception ex)
                {
                    IsRegistered = false;
                    message = ex.Message;
                }
                RegistrationStateChanged?.Invoke(IsRegistered, message);
                try { await Task.Delay(wait * 1000, _stop.Token); } catch (OperationCanceledException) { }
            }
        }

        private int GrantedExpiry(SIPResponse resp)
        {
            var contact = resp.Header.Contact.FirstOrDefault(c => c.ContactURI.User == _user && c.Expires >= 0) ?? resp.Header.Contact.FirstOrDefault(c => c.Expires >= 0);
            if (contact != null) return contact.Expires;
            return resp.Header.Expires >= 0 ? resp.Header.Expires : _expiry;
        }

        /// <summary>One REGISTER, answered once with a digest when challenged. expires -1: no Expires header.</summary>
        private async Task<SIPResponse> Register(SIPEndPoint dst, int expires)
        {
            SIPAuthenticationHeader auth = null;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var req = SIPRequest.GetRequest(SIPMethodsEnum.REGISTER, new SIPURI(null, _server.Host),
                    new SIPToHeader(null, new SIPURI(_user, _server.Host), null),
                    new SIPFromHeader(null, new SIPURI(_user, _server.Host), _fromTag), _transport.GetLocalEndPoint(dst));
                req.Header.CallId = _callId;
                req.Header.CSeq = Interlocked.Increment(ref _cseq);
                req.Header.Expires = expires;
                req.Header.AuthenticationHeader = auth;
                var resp = await new SIPNonInviteTransaction(_transport, req, dst).SendAsync();
                if (resp == null || attempt > 0 || resp.Header.AuthenticationHeader == null ||
                    (resp.Status != SIPResponseStatusCodesEnum.Unauthorised && resp.Status != SIPResponseStatusCodesEnum.ProxyAuthenticationRequired))
                    return resp;
                auth = resp.Header.AuthenticationHeader.Answer(SIPMethodsEnum.REGISTER, req.URI.ToString(), _user, _password);
            }
            return null;
        }
    }
}
