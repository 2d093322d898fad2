/*
 * Manages SIP client accounts for call devices and groups those devices by local SIP port, with
 * one shared SIPTransportManager per port in the static STDIC. UpdateAccount and AddSIPClient get
 * or create the port's transport through GetManager, build a SIPClient keyed by the device's SIP
 * account, and record the device under the port in PortDeviceDIC. Requests arriving on any
 * transport go to SIPCallIncoming, which passes a request to the client named by its From user
 * only when it comes from that client's resolved server address. Initialize starts a background
 * loop that shuts down ports with no devices left and rebuilds a port's transport when at least
 * half its devices have timed out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CCVoice.Server.Entitys;
using CCVoice.Server.Tools;
using NewLife;
using NewLife.Log;
using SIPSorcery.SIP;
using SIPSorcery.Sys;

namespace CCVoice.Server.SIP
{
    public class Core : IDisposable
    {
        #region SIPAccount

        /// <summary>
        /// Holds clients keyed by account name: AddSIPClient adds under Device.SipAccount, while
        /// RemoveAccount removes under SIPClient.UserName.
        /// </summary>
        private ConcurrentDictionary<string, SIPClient> _sipClients;

        #endregion

        #region 属性(注册线程管理)

       /// <summary>
       /// Maps a local port to its transport. It is static, so it is shared by every Core instance;
       /// GetManager adds to it under lock(STDIC), and the check thread removes from it.
       /// </summary>
       public static ConcurrentDictionary<int ,SIPTransportManager> STDIC = new ConcurrentDictionary<int ,SIPTransportManager>();

        /// <summary>
        /// Maps a transport port to the devices registered on it. Each list is locked whenever it
        /// is added to or pruned.
        /// </summary>
        public static ConcurrentDictionary<int, List<CallDevice>> PortDeviceDIC = new ConcurrentDictionary<int, List<CallDevice>>();

        #endregion

        #region RTP端口管理

        /// <summary>
        /// Passed to every SIPClient built afterwards; it stays null unless set here or through
        /// Initialize.
        /// </summary>
        public PortRange RtpPortRange { get; set; }

        #endregion

        #region 构造函数

        public Core()
        {
            _sipClients = new ConcurrentDictionary<string, SIPClient>();
        }

        #endregion

        #region 公共方法

        /// <summary>
        /// A null range keeps the current RtpPortRange. Each call starts another check loop.
        /// </summary>
        public void Initialize(PortRange rtpPortRange = null)
        {
            if (rtpPortRange != null)
                RtpPortRange = rtpPortRange;

            StartCheckThread();

        }

        #region 检测线程

        private void StartCheckThread()
        {
            // The loop ends once Global.IsStoping is set, and polls every second until
            // Global.IsAuthed. Otherwise it runs one check pass on a new thread, waits for it for
            // up to 40 seconds, then sleeps 5 seconds before the next pass.
            Task.Factory.StartNew(() =>
            {
                Thread.CurrentThread.Name = " SIP超时检测";
                while (true)
                {
                    if (Global.IsStoping)
                        break;
                    if (!Global.IsAuthed)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    Thread thread = new Thread((o) =>
                    {
                        try
                        {
                            Global.Logger.Info("超时检测开始");
                            foreach (var item in PortDeviceDIC)
                            {
                                // The list is locked while it is walked and pruned, as
                                // AddSIPClient adds to it on another thread.
                                lock (item.Value)
                                {
                                    // MovedDevices is a lazy query, so each RemoveAll test walks the list
                                    // again; it drops devices whose LocalPort has since moved to
                                    // another port, and null Device entries too.
                                    var MovedDevices = item.Value.Where(J => J.Device?.LocalPort != item.Key);
                                    item.Value.RemoveAll(J => MovedDevices.Contains(J));

                                    try
                                    {

                                        // A port with no devices left has its transport shut down,
                                        // and both dictionary entries for it are dropped.
                                        if (item.Value.Count == 0)
                                        {
                                            STDIC[item.Key].Shutdown();
                                            STDIC.Remove(item.Key);
                                            PortDeviceDIC.Remove(item.Key);
                                            continue;
                                        }
                                        // The rebuild needs at least half the devices timed out.
                                        // With 4 devices, 2 timeouts give 2 >= 2.0 and trigger it;
                                        // with 3 devices, 1 timeout gives 1 < 1.5 and does not.
                                        var TimeOutCount = item.Value.Where(J => J.IsTimeOut).Count();
                                        if (TimeOutCount > 0 && TimeOutCount >= item.Value.Count / 2.0d)
                                        {

                                            // Gives a new transport 40 seconds before it can be
                                            // rebuilt. StartedTime is compared with UtcNow shifted
                                            // by Global.DateTimeZoneOffset seconds.
                                            if (STDIC[item.Key].StartedTime.AddSeconds(40) <
                                                DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset))
                                            {
                                                Global.Logger.Info($"Port:{item.Key}检测到SIP登录超时,开始重新初始化Port:{item.Key}");
                                                // Each device's client is removed from _sipClients
                                                // and stopped, and SC is cleared so the next
                                                // UpdateAccount builds a fresh client.
                                                foreach (var device in item.Value)
                                                {
                                                    RemoveAccount(device.SC);
                                                    device.SC = null;
                                                }


                                                STDIC[item.Key].Shutdown();
                                                STDIC.Remove(item.Key);
                                                Global.Logger.Info($"Port[{item.Key}]关闭注册代理及传输代理完成");
                                                Thread.Sleep(1000);
                                                Global.Logger.Info($"Port[{item.Key}]开始初始化");
                                                // Builds a new transport for the same port. If it
                                                // lands on another port, the old device list is
                                                // dropped; AddSIPClient later files those devices
                                                // under the new port and rewrites their LocalPort.
                                                var manager = GetManager(item.Key);
                                                Global.Logger.Info($"Port[{item.Key}]初始化传输代理{item.Key}=>{item.Key}");
                                                if (manager.Port != item.Key)
                                                {
                                                    PortDeviceDIC.Remove(item.Key);
                                                }

                                                Global.Logger.Info($"Port[{item.Key}]重设设备状态");
                                                // Clears IsTimeOut so the next pass does not count
                                                // these devices as timed out again.
                                                Parallel.ForEach(item.Value, J =>
                                                {
                                                    J.SC = null;
                                                    J.IsTimeOut = false;
                                                });

                                                Global.Logger.Info($"Port[{item.Key}]已重新初始化Core");

                                                continue;
                                            }
                                        }
                                        Global.Logger.Debug("未达到触发条件.");
                                    }
                                    catch (Exception)
                                    {

                                        // A failure on one port is only logged, and the pass goes
                                        // on to the next port.
                                        Global.Logger.Error($"{item.Key}检测失败.");
                                    }

                                }
                            }
                            Global.Logger.Info("超时检测结束");
                        }
                        catch (Exception ex)
                        {
                            Global.Logger.Error($"重新初始化Core失败： {ex}");
                        }

                    });
                    thread.Name = "超时检测";

                    thread.Start();
                    int tryout = 0;
                    // Waits in 10-second steps, at most 4 of them, or less if the service is
                    // stopping.
                    while (thread.IsAlive)
                    {
                        if (Global.IsStoping)
                            break;
                        Thread.Sleep(10000);
                        tryout++;
                        if (tryout >= 4)
                            break;
                    }
                    if (thread.IsAlive)
                    {
                        // Interrupt only takes effect while the pass thread is blocked in a sleep
                        // or wait. The resulting ThreadInterruptedException reaches the pass's
                        // outer catch and is logged.
                        thread.Interrupt();
                    }
                    Thread.Sleep(5000);
                }
            }, TaskCreationOptions.LongRunning);
        }
        #endregion 检测线程


        private SIPTransportManager GetManager(int Port)
        {
            // The lock keeps two callers asking for the same port from both building a transport.
            lock (STDIC)
            {
                if (STDIC.ContainsKey(Port)) return STDIC[Port];
               
                //新建
                SIPTransportManager sipTransportManager = new SIPTransportManager();
                // Every transport built here routes incoming requests to this Core's clients.
                sipTransportManager.IncomingCall += SIPCallIncoming;
                // Blocks until InitialiseSIP finishes; the resulting Port may differ from the one
                // asked for, and callers check for that. The transport is filed under the port it
                // got, where its devices are grouped.
                sipTransportManager.InitialiseSIP(Port).Wait();
                STDIC.TryAdd(sipTransportManager.Port, sipTransportManager);
                return sipTransportManager;
            }

        }



        /// <summary>
        /// 添加一个SIP帐号到客户端
        /// </summary>
        /// <param name="cd">通行设备</param>
        /// <param name="IsUseServerExpire">是否由服务器提供Expire指示</param>
        private SIPClient AddSIPClient(CallDevice cd, bool IsUseServerExpire, int ExpireSec = 180)
        {
            // An account that is already present is left as it is and null is returned;
            // UpdateAccount removes it first so a new client is built.
            if (!_sipClients.ContainsKey(cd.Device.SipAccount))
            {
                var manager = GetManager(cd.Device.LocalPort);
                if (manager.Port != cd.Device.LocalPort)
                {
                    // Storing the granted port keeps the device in that port's list, since the
                    // check thread prunes devices whose LocalPort differs from the list's port.
                    cd.Device.LocalPort = manager.Port;
                }
                // The SIP password is passed only when the device's IsRegster is set; otherwise
                // null is passed.
                var result = new SIPClient(manager.SIPTransport, cd.Device.IMEI, cd.Device.SipAccount, cd.Device.IsRegster ? cd.Device.SipPass : null,cd.Device.ServerHost, cd.Device.SipAccount, IsUseServerExpire, ExpireSec, RtpPortRange);
               
                    result.StatusMessage += (client, phone, message) =>
                    {
                        Global.Logger.Info("CALL STATUS:" + $"{client.IMEI} {phone} {message}");
                    };
                
                _sipClients.TryAdd(cd.Device.SipAccount,result);

                // A device appears at most once in a port's list, even when it is added again. The
                // list is locked, as the check thread walks and prunes it.
                var PortDevices = PortDeviceDIC.GetOrAdd(manager.Port, _ => new List<CallDevice>());
                lock (PortDevices)
                {
                    if (!PortDevices.Contains(cd))
                    {
                        PortDevices.Add(cd);
                    }
                }

                return result;
            }

            return null;
        }
        /// <summary>
        /// 更新帐号
        /// </summary>
        /// <param name="ExpireSec">Expire的秒数</param>
        public SIPClient UpdateAccount(CallDevice cd, bool IsUseServerExpire, int ExpireSec = 180)
        {
            if (_sipClients.ContainsKey(cd.Device.SipAccount))
            {
                RemoveAccount(_sipClients[cd.Device.SipAccount]);
                // Pauses 200 ms after stopping the old client before the new one is created.
                Thread.Sleep(200);

            }



            // Also removes and stops the device's current client, whose user name may differ from
            // Device.SipAccount.
            if (cd.SC != null)
                RemoveAccount(cd.SC);

            // Returns null if a client under this account is still present, for example one added
            // by another thread in the meantime.
            return AddSIPClient(cd, IsUseServerExpire,ExpireSec);
        }

        /// <summary>
        /// 移除帐号
        /// </summary>
        public void RemoveAccount(SIPClient SC)
        {
            try
            {
                // The client is removed from the dictionary only when it has a UserName; it is
                // stopped either way.
                if (SC != null && !string.IsNullOrEmpty(SC.UserName))
                    _sipClients.Remove(SC.UserName);

                if (SC != null)
                    StopAccount(SC);
            }
            catch (Exception ex)
            {

                // Failures are logged with the client's IMEI and user name and are not rethrown.
                Global.Logger.Error("Core 移除帐号移除失败" + SC?.IMEI+" "+SC?.UserName+ex.ToString());
            }



        }

        /// <summary>
        /// 关闭起停帐号
        /// </summary>
        public void StopAccount(SIPClient SC)
        {
            if (SC == null) return;
            // The account is stopped, with true passed, before the client itself is shut down.
            SC.Account?.Stop(true);
            SC.Shutdown();
        }

        //处理呼入信息
        private bool SIPCallIncoming(SIPRequest sipRequest)
        {
            var from = sipRequest.Header.From;
            var to = sipRequest.Header.To;

            // Looks the client up by the From user; an unknown user falls through and is logged
            // and refused.
            if (from.FromURI.User != null && _sipClients.ContainsKey(from.FromURI.User))
            {



                SIPURI serverUri = _sipClients[from.FromURI.User].ServerUri;
                // Tries the cached DNS answer first, and only then blocks on a fresh lookup.
                var serviceEP = SIPDns.ResolveFromCache(serverUri, false);
                if (serviceEP == null)
                {
                    serviceEP = SIPDns.ResolveAsync(serverUri, false).Result;
                }

                var remoteAddress = sipRequest.RemoteSIPEndPoint?.Address;
                if (remoteAddress != null && remoteAddress.IsIPv4MappedToIPv6)
                {
                    remoteAddress = remoteAddress.MapToIPv4();
                }

                // Requests with no remote address, or from any address other than the account's
                // server (or when that server does not resolve), are rejected.
                if (remoteAddress == null || serviceEP == null || !serviceEP.Address.Equals(remoteAddress))
                {

                    Global.Logger.Info($"新请求：From[{from}] To[{to}] {remoteAddress}-{_sipClients[from.FromURI.User].SipServer} -----> IP Not Passed!");
                    return false;
                }
               
                // Hands the request to the matching client; returning true tells the transport the
                // request was taken.
                _sipClients[from.FromURI.User].Active(sipRequest);
                Global.Logger.Debug($"新请求：From[{from}] To[{to}] {sipRequest.StatusLine} ----->Trying,IsRegistered:{_sipClients[from.FromURI.User].Account?.IsRegistered}");
                return true;
            }

            // Logs every account with its registration state, to help match the unrouted request.
            var ClientInfo = _sipClients.Select(J => $"{J.Key}:{J.Value.Account?.IsRegistered}");
            Global.Logger.Debug($"新请求：From[{from}] To[{to}] {sipRequest.StatusLine} ----->{ClientInfo.Join(",")}");
            return false;
        }

        #endregion



        /// <summary>
        /// Removes and stops every client, then shuts down every transport in the static STDIC
        /// without removing its entries, and clears PortDeviceDIC. The check loop keeps running
        /// until Global.IsStoping is set.
        /// </summary>
        public void Dispose()
        {
            if (_sipClients.Count > 0)
            {
                foreach (var item in _sipClients)
                {
                    RemoveAccount(item.Value);
                }

                _sipClients.Clear();
            }

            foreach (var item in STDIC)
            {
                item.Value.Shutdown();
            }
            PortDeviceDIC.Clear();
            GC.SuppressFinalize(this);
        }
    }
}
