/*
 * One SIP account of a device, and the single call it can carry between the SIP server and the
 * device's sound card. The constructor hooks InDialogRequest onto the shared transport and, when a
 * password is given, starts registration. An incoming call runs Active, then optionally Accept,
 * then Answer; an outgoing call runs Call, which retries once with a digest. Hangup, a remote
 * CANCEL or BYE, and failures all end in EndCall. The call fields are claimed and released under
 * _lock, so InCall decides whether a second call is refused. OpenMedia and StartMedia set up the
 * card endpoint and RTP once per call.
 */
using System.Net;
using Alsa.Net.Entitys;
using CCVoice.Server.Tools;
using CCVoiceComm.Enums;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.Sys;

namespace CCVoice.Server.SIP
{
    /// <summary>
    /// Carries the code and message raised by the card endpoint's OnMediaInterrupted, forwarded
    /// unchanged.
    /// </summary>
    public delegate void MediaInterruptedDelegate(int code, string message);

    /// <summary>
    /// One SIP account of a device: registration, and one call at a time between the SIP server and the
    /// device's sound card (INVITE in from the server, or out to it).
    /// </summary>
    public class SIPClient
    {
        private readonly SIPTransport _transport;
        private readonly string _password;
        private readonly PortRange _rtpPortRange;
        /// <summary>
        /// Guards the check-and-set of the call fields in Active, Call and EndCall, so two calls
        /// cannot both take the client.
        /// </summary>
        private readonly object _lock = new();

        private UASInviteTransaction _uas;
        private UACInviteTransaction _uac;
        private RTPAudioSession _rtp;
        private SDP _localSdp;
        private SIPEndPoint _remoteEP;
        private string _phone;
        /// <summary>
        /// Set by Hangup; Call's retry loop, its provisional handler and its final check read it to
        /// stop a call being hung up.
        /// </summary>
        private bool _hangupRequested;
        // dialog
        private SIPFromHeader _local;
        private SIPToHeader _remote;
        private SIPURI _remoteTarget;
        private int _cseq;

        /// <summary>
        /// Without a password there is no Account, so nothing registers, and Call sends no digest
        /// retry.
        /// </summary>
        public SIPClient(SIPTransport transport, string imei, string userName, string password, string serverHost,
                         string fromName, bool isUseServerExpire, int expireSec, PortRange rtpPortRange)
        {
            _transport = transport;
            IMEI = imei;
            UserName = userName;
            _password = password;
            SipServer = serverHost;
            ServerUri = SIPURI.ParseSIPURI("sip:" + serverHost);
            _rtpPortRange = rtpPortRange;
            // Every client on the transport receives every request; InDialogRequest keeps only its
            // own call by Call-ID, and Shutdown removes the handler.
            _transport.SIPTransportRequestReceived += InDialogRequest;
            if (password != null)
            {
                Account = new SIPRegistrationUserAgent(transport, userName, password, serverHost, expireSec, isUseServerExpire);
                Account.RegistrationStateChanged += (ok, message) => OnRegistrationChanged?.Invoke(this, ok, message);
                Account.Start();
            }
        }

        public string IMEI { get; }
        public string UserName { get; }
        public string SipServer { get; }
        public SIPURI ServerUri { get; }
        public SIPRegistrationUserAgent Account { get; }
        public SipCallStatus LastCallStatus { get; private set; }
        public DirectionType DT { get; private set; }
        public string MediaCodec { get; private set; }
        public string CallId { get; private set; }
        public SIPRequest CallRequest { get; private set; }
        public AlsaDeviceInfo AlsaDevice { get; set; }
        public AlsaAudioEndPoint MediaEndPoint { get; private set; }

        public event Action<SIPClient, string, string> StatusMessage;
        public event Action<SIPClient, SIPRequest> OnIncomingCall;
        public event Action<SIPClient> OnRemoteHangup;
        public event Action<SIPClient, bool, string> OnRegistrationChanged;
        public event MediaInterruptedDelegate OnMediaInterrupted;

        /// <summary>
        /// NULL and DISCONNECTED mean idle; any other status counts as a call in progress.
        /// </summary>
        private bool InCall => LastCallStatus != SipCallStatus.NULL && LastCallStatus != SipCallStatus.DISCONNECTED;

        /// <summary>
        /// Reports the current number with the status, e.g. "CONNECTING 180" when a detail is
        /// given.
        /// </summary>
        private void SetStatus(SipCallStatus status, string detail = null)
        {
            LastCallStatus = status;
            StatusMessage?.Invoke(this, _phone, detail == null ? status.ToString() : $"{status} {detail}");
        }

        #region 呼入 (the SIP server calls the device)

        /// <summary>An INVITE for this account: 100 Trying, then OnIncomingCall; a busy client answers 486.</summary>
        public void Active(SIPRequest invite)
        {
            // Made before the lock so a 486 Busy Here can be sent on it when another call is up.
            var uas = new UASInviteTransaction(_transport, invite, null);
            lock (_lock)
            {
                if (InCall)
                {
                    uas.SendFinalResponse(SIPResponse.GetResponse(invite, SIPResponseStatusCodesEnum.BusyHere, null));
                    return;
                }
                _uas = uas;
                _uac = null;
                _hangupRequested = false;
                CallRequest = invite;
                CallId = invite.Header.CallId;
                _remoteEP = invite.RemoteSIPEndPoint;
                // The dialled number is the request-URI user, or else the To user.
                _phone = invite.URI.User ?? invite.Header.To.ToURI.User;
                // In an incoming call the remote party is the caller, so its From tag becomes the
                // tag of _remote.
                _remote = new SIPToHeader(null, invite.Header.From.FromURI, invite.Header.From.FromTag);
                // Later BYEs go to the caller's Contact, or to its From URI when there is none.
                _remoteTarget = invite.Header.Contact.FirstOrDefault()?.ContactURI ?? invite.Header.From.FromURI;
                _cseq = 0;
                MediaCodec = null;
                DT = DirectionType.Incoming;
                SetStatus(SipCallStatus.INCOMING);
            }
            // A CANCEL from the server ends the call through RemoteEnded, which raises
            // OnRemoteHangup.
            uas.Cancelled += _ => RemoteEnded("CANCEL");
            uas.SendProvisionalResponse(SIPResponse.GetResponse(invite, SIPResponseStatusCodesEnum.Trying, null));
            OnIncomingCall?.Invoke(this, invite);
        }

        /// <summary>180 Ringing, or 183 Session Progress with SDP and the media started.</summary>
        public async Task Accept(bool ringing, int codecNegotiateMode)
        {
            // Nothing is sent once a final response has gone out or the call has ended.
            var uas = _uas;
            if (uas == null || uas.FinalResponseSent || LastCallStatus == SipCallStatus.DISCONNECTED) return;
            if (ringing)
            {
                uas.SendProvisionalResponse(Response(SIPResponseStatusCodesEnum.Ringing));
            }
            else
            {
                // Early media uses the INVITE's SDP; on failure nothing is sent and the status
                // stays as it is.
                if (!await StartMedia(codecNegotiateMode, CallRequest.Body)) return;
                uas.SendProvisionalResponse(Response(SIPResponseStatusCodesEnum.SessionProgress, _localSdp));
            }
            SetStatus(SipCallStatus.CONNECTING, ringing ? "180" : "183");
        }

        /// <summary>200 OK with SDP and the media started; false (and 488 sent) when no media can be set up.</summary>
        public async Task<bool> Answer(int codecNegotiateMode)
        {
            var uas = _uas;
            if (uas == null || uas.FinalResponseSent || LastCallStatus == SipCallStatus.DISCONNECTED) return false;
            // A failed media setup gets 488 and ends the call locally, without raising
            // OnRemoteHangup.
            if (!await StartMedia(codecNegotiateMode, CallRequest.Body))
            {
                uas.SendFinalResponse(Response(SIPResponseStatusCodesEnum.NotAcceptableHere));
                EndCall("no media");
                return false;
            }
            var ok = Response(SIPResponseStatusCodesEnum.Ok, _localSdp);
            uas.SendFinalResponse(ok);
            // Our side of the dialog takes the To tag of the 200 OK; SendBye uses it as From.
            _local = new SIPFromHeader(null, CallRequest.Header.To.ToURI, ok.Header.To.ToTag);
            SetStatus(SipCallStatus.CONFIRMED, MediaCodec);
            return true;
        }

        /// <summary>
        /// Builds a response to CallRequest with our Contact, adding the SDP body when one is
        /// given.
        /// </summary>
        private SIPResponse Response(SIPResponseStatusCodesEnum status, SDP sdp = null)
        {
            var resp = SIPResponse.GetResponse(CallRequest, status, null);
            resp.Header.Contact.Add(new SIPContactHeader(Contact()));
            if (sdp != null)
            {
                resp.Header.ContentType = SDP.SDP_MIME_CONTENTTYPE;
                resp.Body = sdp.ToString();
            }
            return resp;
        }

        #endregion

        #region 呼出 (the device calls out through the SIP server)

        /// <summary>INVITE to sip:destination@SipServer from callerUser, a 401/407 answered once with the digest;
        /// true once a 200 is ACKed and the media is up.</summary>
        public async Task<bool> Call(string destination, string callerUser)
        {
            // The cache is tried first; if the server cannot be resolved, the call fails before
            // any state is touched.
            SIPEndPoint server = SIPDns.ResolveFromCache(ServerUri, false) ?? await SIPDns.ResolveAsync(ServerUri, false);
            if (server == null) return false;
            var localEP = _transport.GetLocalEndPoint(server);
            var invite = SIPRequest.GetRequest(SIPMethodsEnum.INVITE, new SIPURI(destination, SipServer),
                new SIPToHeader(null, new SIPURI(destination, SipServer), null),
                new SIPFromHeader(callerUser, new SIPURI(callerUser, SipServer), null), localEP);
            // Replaces the default Contact with our address as seen from the server.
            invite.Header.Contact[0] = new SIPContactHeader(Contact(localEP));
            lock (_lock)
            {
                // A busy client refuses the call; the INVITE built above is never sent.
                if (InCall) return false;
                _uas = null;
                _hangupRequested = false;
                CallRequest = invite;
                CallId = invite.Header.CallId;
                _remoteEP = server;
                _phone = destination;
                _local = invite.Header.From;
                // Starts from the INVITE's CSeq so that a BYE takes the next number.
                _cseq = invite.Header.CSeq;
                MediaCodec = null;
                DT = DirectionType.Outgoing;
                SetStatus(SipCallStatus.CALLING);
            }
            try
            {
                // The RTP session must exist before the offer, because the offer carries its local
                // port and every supported format.
                OpenMedia();
                _localSdp = new SDP
                {
                    ConnectionAddress = localEP.Address.ToString(),
                    AudioPort = _rtp.LocalPort,
                    AudioFormats = new AudioEncoder().SupportedFormats,
                };
                invite.Header.ContentType = SDP.SDP_MIME_CONTENTTYPE;
                invite.Body = _localSdp.ToString();

                SIPResponse resp = null;
                // Makes at most two attempts, the first plain and the second with a digest.
                for (int attempt = 0; attempt < 2 && !_hangupRequested; attempt++)
                {
                    var uac = new UACInviteTransaction(_transport, invite, server);
                    // 100 Trying is ignored. A 183 with SDP starts early media in the remote's
                    // codec order, and any other provisional reply sets EARLY with its code, e.g.
                    // "EARLY 180".
                    uac.ProvisionalResponse += async r =>
                    {
                        if (r.Status == SIPResponseStatusCodesEnum.Trying || _hangupRequested) return;
                        if (r.Status == SIPResponseStatusCodesEnum.SessionProgress && !string.IsNullOrEmpty(r.Body))
                            await StartMedia(1, r.Body);
                        SetStatus(SipCallStatus.EARLY, r.StatusCode.ToString());
                    };
                    // Kept so that Hangup can CANCEL the pending INVITE.
                    _uac = uac;
                    resp = await uac.SendAsync();
                    // Retries only after a first 401 or 407 that carries a challenge and when a
                    // password is set; a second challenge ends the loop, and since its status is
                    // 300 or more the call fails.
                    if (resp == null || _password == null || attempt > 0 || resp.Header.AuthenticationHeader == null ||
                        (resp.Status != SIPResponseStatusCodesEnum.Unauthorised && resp.Status != SIPResponseStatusCodesEnum.ProxyAuthenticationRequired))
                        break;
                    // Answers the challenge for INVITE on the request URI with the account's user
                    // name and password.
                    invite = Reinvite(invite, resp.Header.AuthenticationHeader.Answer(SIPMethodsEnum.INVITE, invite.URI.ToString(), UserName, _password), localEP);
                    CallRequest = invite;
                    _cseq = invite.Header.CSeq;
                }
                // No response, or a final status of 300 or more, ends the call with the response's
                // short description as the reason.
                if (resp == null || resp.StatusCode >= 300)
                {
                    EndCall(resp?.ShortDescription ?? "no answer");
                    return false;
                }
                // The 200's To header carries the callee's tag, which in-dialog BYEs need.
                _remote = resp.Header.To;
                _remoteTarget = resp.Header.Contact.FirstOrDefault()?.ContactURI ?? invite.URI;
                // A hangup during the wait, or media that cannot start, leaves an established
                // dialog, so a BYE closes it.
                if (_hangupRequested || !await StartMedia(1, resp.Body))
                {
                    SendBye();
                    EndCall("hung up or no media");
                    return false;
                }
                SetStatus(SipCallStatus.CONFIRMED, MediaCodec);
                return true;
            }
            catch (Exception ex)
            {
                Global.Logger.Error($"{IMEI} SIP 呼出失败 {destination}: {ex}");
                EndCall(ex.Message);
                return false;
            }
        }

        /// <summary>The INVITE again with a digest: same Call-ID and tag, next CSeq, new branch.</summary>
        private SIPRequest Reinvite(SIPRequest invite, SIPAuthenticationHeader auth, SIPEndPoint localEP)
        {
            // Keeps the Call-ID, From tag and body; a single new Via with a fresh branch makes it
            // a new transaction, and the CSeq goes one above the last.
            var next = new SIPRequest(SIPMethodsEnum.INVITE, invite.URI) { Header = invite.Header, Body = invite.Body };
            next.Header.Vias = new List<SIPViaHeader> { new SIPViaHeader(localEP, SIPConstants.NewBranch()) };
            next.Header.CSeq++;
            next.Header.AuthenticationHeader = auth;
            return next;
        }

        #endregion

        #region 挂断

        /// <summary>CONFIRMED: BYE; incoming not answered: rejectCode; outgoing not answered: CANCEL. Then DISCONNECTED.</summary>
        public void Hangup(SIPResponseStatusCodesEnum rejectCode)
        {
            // Does nothing when no call is up.
            if (!InCall) return;
            // Set first so a pending Call loop and its provisional handler stop acting on the
            // call.
            _hangupRequested = true;
            // The order matters: an answered call gets a BYE, an unanswered incoming one gets the
            // given final code, and a pending outgoing INVITE is cancelled without waiting.
            if (LastCallStatus == SipCallStatus.CONFIRMED)
                SendBye();
            else if (_uas != null)
                _uas.SendFinalResponse(Response(rejectCode));
            else if (_uac != null)
                _ = _uac.Cancel();
            // The reason carries the numeric code, e.g. "hangup 486" for BusyHere.
            EndCall("hangup " + (int)rejectCode);
        }

        public void Shutdown()
        {
            // Unhooked first so no request for this account is handled while it is torn down.
            _transport.SIPTransportRequestReceived -= InDialogRequest;
            Account?.Stop(false);
            // A live call is refused or ended with 480; when idle, Hangup does nothing.
            Hangup(SIPResponseStatusCodesEnum.TemporarilyUnavailable);
        }

        private void SendBye()
        {
            // Without the other side's tag there is no dialog to end.
            if (_remote?.ToTag == null) return;
            var bye = new SIPRequest(SIPMethodsEnum.BYE, _remoteTarget);
            bye.Header.Vias.Add(new SIPViaHeader(_transport.GetLocalEndPoint(_remoteEP), SIPConstants.NewBranch()));
            bye.Header.From = _local;
            bye.Header.To = _remote;
            bye.Header.CallId = CallId;
            // The number goes one above the last CSeq in the dialog; Interlocked keeps two BYEs
            // from sharing a number.
            bye.Header.CSeq = Interlocked.Increment(ref _cseq);
            bye.Header.CSeqMethod = SIPMethodsEnum.BYE;
            bye.Header.MaxForwards = 70;
            bye.Header.UserAgent = SIPConstants.USER_AGENT;
            // Sent without waiting for the reply.
            _ = new SIPNonInviteTransaction(_transport, bye, _remoteEP).SendAsync();
        }

        /// <summary>Requests inside the current call's dialog: BYE ends it; others (re-INVITE, INFO...) get 200.</summary>
        private Task InDialogRequest(SIPEndPoint localEP, SIPEndPoint remoteEP, SIPRequest req)
        {
            // Only requests in this call's dialog are handled: same Call-ID and a To tag. ACK
            // needs no reply.
            if (req.Header.CallId != CallId || req.Header.To?.ToTag == null || req.Method == SIPMethodsEnum.ACK) return Task.CompletedTask;
            // A re-INVITE gets 200 with the SDP already in use, so the media does not change.
            if (req.Method == SIPMethodsEnum.INVITE)
            {
                var ok = SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.Ok, null);
                ok.Header.Contact.Add(new SIPContactHeader(Contact()));
                ok.Header.ContentType = SDP.SDP_MIME_CONTENTTYPE;
                ok.Body = _localSdp?.ToString();
                new UASInviteTransaction(_transport, req, null).SendFinalResponse(ok);
                return Task.CompletedTask;
            }
            var task = _transport.SendResponseAsync(SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.Ok, null));
            // The 200 is sent before the call ends; other methods only get the 200.
            if (req.Method == SIPMethodsEnum.BYE) RemoteEnded("BYE");
            return task;
        }

        private void RemoteEnded(string reason)
        {
            // OnRemoteHangup fires only if this call ended here, not when a local hangup had
            // already ended it.
            if (EndCall("remote " + reason)) OnRemoteHangup?.Invoke(this);
        }

        /// <summary>DISCONNECTED and the media closed; false when the call had already ended.</summary>
        private bool EndCall(string reason)
        {
            RTPAudioSession rtp;
            lock (_lock)
            {
                // Only the first caller gets past this check, so the status and media are released
                // once.
                if (!InCall) return false;
                rtp = _rtp;
                _rtp = null;
                MediaEndPoint = null;
                _uac = null;
                SetStatus(SipCallStatus.DISCONNECTED, reason);
            }
            // closing the card takes a moment: not on the SIP receive path
            if (rtp != null) Task.Run(rtp.Close);
            return true;
        }

        #endregion

        #region 媒体

        private SIPURI Contact(SIPEndPoint localEP = null)
        {
            // Our address is the one the transport uses toward the remote endpoint unless one is
            // given.
            localEP ??= _transport.GetLocalEndPoint(_remoteEP);
            return new SIPURI(UserName, $"{localEP.Address}:{localEP.Port}");
        }

        /// <summary>The card endpoint (recording keyed by CallId) and an RTP session on the next port of the range.</summary>
        private void OpenMedia()
        {
            // One endpoint and RTP session per call; EndCall clears _rtp so the next call gets new
            // ones.
            if (_rtp != null) return;
            // AlsaDevice must be set before media starts; the endpoint is keyed by the Call-ID.
            MediaEndPoint = new AlsaAudioEndPoint(new AudioEncoder(), AlsaDevice, Uuid: CallId);
            MediaEndPoint.OnMediaInterrupted += (code, message) => OnMediaInterrupted?.Invoke(code, message);
            _rtp = new RTPAudioSession(MediaEndPoint.ToMediaEndPoints(), _rtpPortRange);
        }

        /// <summary>Chooses the codec from the remote SDP (mode 0: our order first, 1: the remote's), starts RTP
        /// and the recording, and builds the local answer. False when nothing matches or the card fails.</summary>
        private async Task<bool> StartMedia(int codecNegotiateMode, string remoteBody)
        {
            // Media that already has a format is not restarted, so a 200 after early media keeps
            // the earlier codec.
            if (_rtp?.Format != null) return true;
            try
            {
                if (string.IsNullOrEmpty(remoteBody)) return false;
                var remote = SDP.ParseSDPDescription(remoteBody);
                var ours = new AudioEncoder().SupportedFormats;
                // Mode 1 takes the remote's first format that we support; any other value takes
                // our first format that the remote offers. If we list A then B and the remote
                // lists B then A, mode 1 picks B and mode 0 picks A.
                var format = codecNegotiateMode == 1
                    ? remote.AudioFormats.FirstOrDefault(r => ours.Any(o => o.FormatName == r.FormatName))
                    : ours.Select(o => remote.AudioFormats.FirstOrDefault(r => r.FormatName == o.FormatName)).FirstOrDefault(r => r != null);
                // Fails when no format matches or the remote SDP has no connection address.
                if (format == null || remote.ConnectionAddress == null) return false;
                OpenMedia();
                // The answer lists only the chosen format.
                _localSdp = new SDP
                {
                    ConnectionAddress = _transport.GetLocalEndPoint(_remoteEP).Address.ToString(),
                    AudioPort = _rtp.LocalPort,
                    AudioFormats = { format },
                };
                // IPAddress.Parse accepts only a literal address; a host name throws and is caught
                // below as a failure.
                await _rtp.Start(new IPEndPoint(IPAddress.Parse(remote.ConnectionAddress), remote.AudioPort), format);
                // The recording is keyed by the Call-ID, like the endpoint.
                MediaEndPoint.StartRecord(CallId);
                MediaCodec = format.FormatName;
                return true;
            }
            catch (Exception ex)
            {
                Global.Logger.Error($"{IMEI} SIP 媒体启动失败: {ex}");
                return false;
            }
        }

        #endregion
    }
}
