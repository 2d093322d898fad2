/*
 * Starts one SIPSorcery transport listening on UDP and TCP and reports the UDP port it actually
 * bound. Incoming requests are routed as follows: OPTIONS and tagless non-INVITE requests get 405,
 * tagless INVITEs are offered to the IncomingCall subscriber, and an explicit false from it yields
 * 404. The transport's trace events go to the debug log, prefixed with the bound port.
 * InitialiseSIP must finish before SIPTransport is usable. Shutdown stops the transport but leaves
 * the initialised flag set.
 */
using SIPSorcery.SIP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CCVoice.Server.Tools;

namespace CCVoice.Server.SIP
{
    public class SIPTransportManager
    {
        //SIP通讯管理

        private bool _isInitialised = false;
        /// <summary>
        /// Holds the UDP channel's bound port, so it stays 0 until InitialiseSIP has run.
        /// </summary>
        private int _port;
        /// <summary>
        /// SIP服务端口
        /// </summary>
        public int Port => _port;

        public DateTimeOffset StartedTime { get; set; }

        /// <summary>
        /// SIP 核心通讯类
        /// </summary>
        public SIPTransport SIPTransport
        {
            get;
            private set;
        }

        //SIP服务端启动
        public async Task<int> InitialiseSIP(int LocalPort)
        {
            // Once this flag is set, later calls return the existing Port without binding again.
            // That includes calls after Shutdown, because the flag is never reset.
            if (!_isInitialised)
            {
                await Task.Run(() =>
                {
                    _isInitialised = true;

                    SIPTransport = new SIPTransport(); //核心类
                    SIPUDPChannel sipUDPChannel = null;
                    try
                    {
                        // If binding LocalPort throws ApplicationException, the retry uses port 0
                        // and the OS picks a free port. For example, 5060 taken may end up as some
                        // other port such as 40000.
                        sipUDPChannel = new SIPUDPChannel(new IPEndPoint(IPAddress.Any, LocalPort)); //UDP通讯SIP通道
                    }
                    catch (System.ApplicationException)
                    {
                        sipUDPChannel = new SIPUDPChannel(new IPEndPoint(IPAddress.Any, 0)); //遇到异常,将采取随机可用端口
                    }
                    SIPTCPChannel sipTCPChannel = null;
                    try
                    {
                        // TCP is tried on the UDP channel's real port, not LocalPort. After a UDP
                        // fallback, both share the OS-chosen number when it is also free for TCP.
                        sipTCPChannel = new SIPTCPChannel(new IPEndPoint(IPAddress.Any, sipUDPChannel.Port)); //TCP通讯SIP通道,端口和UDP保持一致
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                        //端口没能和UDP保持一致
                        sipTCPChannel = new SIPTCPChannel(new IPEndPoint(IPAddress.Any, 0));
                    }
                    SIPTransport.AddSIPChannel(new List<SIPChannel>() { sipUDPChannel, sipTCPChannel }); //创加TCP,UDP通道

                    // Port reports the UDP port only. If the TCP fallback ran, TCP listens on a
                    // different number that this class does not expose.
                    _port = sipUDPChannel.Port; //获取真实本地端口(SIP服务端口)
                });

                SIPTransport.SIPTransportRequestReceived += SIPTransportRequestReceived; //绑定接收事件
                SIPTransport.SIPRequestInTraceEvent += SIPRequestInTraceEvent;
                SIPTransport.SIPRequestOutTraceEvent += SIPRequestOutTraceEvent;
                SIPTransport.SIPResponseInTraceEvent += SIPResponseInTraceEvent;
                SIPTransport.SIPResponseOutTraceEvent += SIPResponseOutTraceEvent;

                // StartedTime uses the same shifted-UTC stamp as the device records: UtcNow plus
                // Global.DateTimeZoneOffset seconds, with a +00:00 offset.
                StartedTime = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);

                await Task.Delay(100);
                return Port;
            }
            return Port;
        }

        /// <summary>
        /// SIP停止
        /// </summary>
        public void Shutdown()
        {
            if (SIPTransport!=null)
            {
                SIPTransport.Shutdown();
            }
        }

        /// <summary>
        /// 有请求事件
        /// </summary>
        public event Func<SIPRequest, bool> IncomingCall;

        //接收请求
        private Task SIPTransportRequestReceived(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            SIPFromHeader fromSIP = sipRequest.Header.From;
            SIPToHeader toSIP = sipRequest.Header.To;
            Global.Logger.Debug($"[{Port}]新请求：From[{fromSIP}] To[{toSIP}] {sipRequest.StatusLine}");

            if (sipRequest.Method == SIPMethodsEnum.OPTIONS)
            {
                // OPTIONS is answered before the tag check, so it gets 405 whether or not it
                // belongs to a dialog.
                return SIPTransport.SendResponseAsync(SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.MethodNotAllowed, null));
            }
            // A missing From or To tag marks a request outside any dialog, which is how a new
            // INVITE arrives. Requests carrying both tags skip this block and get no response from
            // this method.
            if (sipRequest.Header.From == null || sipRequest.Header.From.FromTag == null || sipRequest.Header.To == null || sipRequest.Header.To.ToTag == null)
            {

                if (sipRequest.Method == SIPMethodsEnum.INVITE)
                {
                    //来电
                    bool? accepted = IncomingCall?.Invoke(sipRequest);
                    Global.Logger.Debug($"[{Port}]新请求：From[{fromSIP}] To[{toSIP}] {sipRequest.StatusLine} ----->Try?:{accepted}");

                    // accepted is null when nobody subscribes. With several subscribers it holds
                    // only the last one's result. Only an explicit false sends 404 here; true or
                    // null leaves the answer to the subscriber.
                    if (accepted == false)
                    {
                        // A UAS INVITE transaction is created only to send this INVITE's final 404
                        // response.
                        new UASInviteTransaction(SIPTransport, sipRequest, null).SendFinalResponse(SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.NotFound, null));
                    }
                }
                else
                {
                    //无效请求
                    // Any other method without both tags, such as REGISTER, is refused with 405.
                    return SIPTransport.SendResponseAsync(SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.MethodNotAllowed, null));
                }
            }

            // Returns a completed task for accepted or unanswered INVITEs and for in-dialog
            // requests, none of which are sent a response here.
            return Task.FromResult(0);
        }

        //SIP Request In
        private void SIPRequestInTraceEvent(SIPEndPoint localEP, SIPEndPoint remoteEP, SIPRequest sipRequest)
        {
            // The four trace handlers only log. The null-conditional on Header keeps a message
            // without headers from throwing while it is logged.
            SIPFromHeader fromSIP = sipRequest.Header?.From;
            SIPToHeader toSIP = sipRequest.Header?.To;
            Global.Logger.Debug($"[{Port}]SIP: Received {localEP}<-{remoteEP}: {sipRequest.StatusLine}. From[{fromSIP}] To[{toSIP}]");
        }

        //SIP Request OUT
        private void SIPRequestOutTraceEvent(SIPEndPoint localEP, SIPEndPoint remoteEP, SIPRequest sipRequest)
        {
            SIPFromHeader fromSIP = sipRequest.Header?.From;
            SIPToHeader toSIP = sipRequest.Header?.To;
            Global.Logger.Debug($"[{Port}]SIP: Sent {localEP}<-{remoteEP}: {sipRequest.StatusLine}. From[{fromSIP}] To[{toSIP}]");
        }

        //SIP Response In
        private void SIPResponseInTraceEvent(SIPEndPoint localEP, SIPEndPoint remoteEP, SIPResponse sipResponse)
        {
            SIPFromHeader fromSIP = sipResponse.Header?.From;
            SIPToHeader toSIP = sipResponse.Header?.To;
            Global.Logger.Debug($"[{Port}]SIP: Received {localEP}<-{remoteEP}: {sipResponse.ShortDescription}. From[{fromSIP}] To[{toSIP}]");
        }

        //SIP Response OUT
        private void SIPResponseOutTraceEvent(SIPEndPoint localEP, SIPEndPoint remoteEP, SIPResponse sipResponse)
        {
            SIPFromHeader fromSIP = sipResponse.Header?.From;
            SIPToHeader toSIP = sipResponse.Header?.To;
            Global.Logger.Debug($"[{Port}]SIP: Sent {localEP}<-{remoteEP}: {sipResponse.ShortDescription}. From[{fromSIP}] To[{toSIP}]");
        }
    }
}
