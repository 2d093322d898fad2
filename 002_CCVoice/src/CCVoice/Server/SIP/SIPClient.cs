using Alsa.Net.Entitys;
using CCVoiceComm.Enums;
using SIPSorcery.SIP;
using SIPSorcery.Sys;

namespace CCVoice.Server.SIP
{
    public delegate void MediaInterruptedDelegate(int code, string message);

    /// <summary>
    /// One device's SIP account: registration, and its calls in both directions with their media.
    /// </summary>
    public class SIPClient
    {
        public SIPClient(SIPTransport transport, string imei, string userName, string password, string serverHost, string fromName, bool isUseServerExpire, int expireSec, PortRange rtpPortRange)
        {
            throw new NotImplementedException();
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

        public void Active(SIPRequest invite) => throw new NotImplementedException();

        public Task Accept(bool ringing, int codecNegotiateMode) => throw new NotImplementedException();

        public Task<bool> Answer(int codecNegotiateMode) => throw new NotImplementedException();

        public Task<bool> Call(string destination, string callerUser) => throw new NotImplementedException();

        public void Hangup(SIPResponseStatusCodesEnum rejectCode) => throw new NotImplementedException();

        public void Shutdown() => throw new NotImplementedException();
    }
}
