using System.Text;
using CCVoice.Server.Entitys;
using CCVoice.Server.Enums;
using CCVoice.Server.SIP;
using CCVoice.Server.Tools;
using CCVoiceComm.Enums;
using Newtonsoft.Json;
using SIPSorcery.SIP;

namespace CCVoice.Server.Engines
{
    /// <summary>
    /// Calls between the modules and SIP, call records and message push.
    /// Directions are SIP's: Incoming = the SIP server calls us and the module dials the mobile
    /// number; Outgoing = a mobile phone called the SIM and we call the SIP server.
    /// </summary>
    public static partial class Engine
    {
        /// <summary>User-Agent of the last incoming INVITE, read by GetIsRinning.</summary>
        static string LastUserAgent;

        /// <summary>
        /// Joins a device's new SIPClient to its module: an incoming SIP call makes the module dial,
        /// a remote BYE/CANCEL hangs the module up, an interrupted media hangs the call up.
        /// </summary>
        static partial void HookClient(CallDevice CD)
        {
            CD.SC.OnIncomingCall += (sc, req) => _ = IncomingCall(CD, sc, req);
            CD.SC.OnRemoteHangup += sc => EndCall(CD, null, true);
            CD.SC.StatusMessage += (sc, phone, message) =>
            {
                // The answer time of both directions is the moment the SIP side is confirmed.
                var cdr = CD.Cdr;
                if (cdr != null && cdr.AnswerTime == null && sc.LastCallStatus == SipCallStatus.CONFIRMED)
                    cdr.AnswerTime = LocalNow;
            };
            CD.SC.OnMediaInterrupted += (code, message) =>
            {
                // 1: no audio from the module's side, 3: the sound card is gone; -1 is the normal tick.
                if ((code == 1 || code == 3) && Global.UIM.SC.MediaInterruptedHangupCall && CD.Cdr != null)
                {
                    Global.Logger.Info($"Device {CD.Device.IMEI} {message}，挂断通话");
                    EndCall(CD, null, true);
                }
            };
        }

        /// <summary>
        /// The SIP server calls the device (100 Trying already sent): after the checks the module is
        /// told to dial the INVITE's To user (else its request-URI user); a device that is not ready
        /// rejects the call with DeviceNotOKRejectCode.
        /// </summary>
        static async Task IncomingCall(CallDevice cd, SIPClient sc, SIPRequest req)
        {
            try
            {
                LastUserAgent = req.Header.UserAgent;
                var callee = req.Header.To?.ToURI?.User;
                if (string.IsNullOrWhiteSpace(callee))
                    callee = req.URI?.User;
                var why = NotReady(cd);
                if (why != null)
                {
                    Global.Logger.Info($"Device {cd.Device.IMEI} 拒绝呼入[{callee}]：{why}");
                    sc.Hangup(RejectStatus(Global.UIM.SC.DeviceNotOKRejectCode));
                    return;
                }
                StartCdr(cd, DirectionType.Incoming, req.Header.From?.FromURI?.User, callee);
                cd.Cdr.CallID = sc.CallId;
                sc.AlsaDevice = cd.Device.AlsaDevice;
                await SendData(cd.SP, cd.Device.IMEI, CommandType.Call, new CallData() { CS = CallStatus.Trying, DT = DirectionType.Incoming, Phone = callee });
            }
            catch (Exception ex)
            {
                Global.Logger.Error($"Device {cd.Device?.IMEI} 呼入处理失败 " + ex.ToString());
                HangupCall(cd.Device?.IMEI, null);
            }
        }

        /// <summary>
        /// A mobile phone called the SIM (the module reported an outgoing Trying): calls the SIP
        /// server and, once answered, tells the module to connect. The "呼入" settings of the device
        /// page name this direction (calls into the cloud IVR): the destination is the device's
        /// CallInRewrite, else its own SIP account; the From user is the device's SIP account
        /// (CallInCaller 0) or the real caller number (1). False when the checks or the call fail.
        /// </summary>
        public static async Task<bool> CallNumber(string Phone, string IMEI)
        {
            if (string.IsNullOrEmpty(IMEI) || !CallDeviceDIC.TryGetValue(IMEI, out var cd) || cd.SC == null)
                return false;
            var why = NotReady(cd);
            if (why != null)
            {
                Global.Logger.Info($"Device {IMEI} 拒绝外呼[{Phone}]：{why}");
                return false;
            }
            var sc = cd.SC;
            var dev = cd.Device;
            var callee = string.IsNullOrWhiteSpace(dev.CallInRewrite) ? dev.SipAccount : dev.CallInRewrite;
            var caller = Global.UIM.SC.CallInCaller == 1 && !string.IsNullOrWhiteSpace(Phone) ? Phone : dev.SipAccount;
            StartCdr(cd, DirectionType.Outgoing, Phone, callee);
            sc.AlsaDevice = dev.AlsaDevice;
            var ok = false;
            try
            {
                ok = await sc.Call(callee, caller);
            }
            catch (Exception ex)
            {
                Global.Logger.Error($"Device {IMEI} SIP呼叫失败 " + ex.ToString());
            }
            if (!ok)
            {
                // The module is told by the caller (Sp_DataReceived sends it an Error).
                CDR cdr;
                lock (cd) { cdr = cd.Cdr; cd.Cdr = null; }
                if (cdr != null)
                {
                    cdr.Status = "呼叫失败";
                    FinishCdr(cd, cdr, sc);
                }
                return false;
            }
            var answered = cd.Cdr;
            if (answered != null)
                answered.AnswerTime ??= LocalNow;
            dev.MediaCodec = sc.MediaCodec;
            dev.Status = "通话中";
            await SendData(cd.SP, IMEI, CommandType.Call, new CallData() { CS = CallStatus.Answer, DT = DirectionType.Outgoing, Phone = Phone });
            return true;
        }

        /// <summary>
        /// Ends the device's call: the SIP side by its state (BYE, CANCEL, or a reject with
        /// RejectCode), the module when the SIP side ended first, then the call record.
        /// </summary>
        public static void HangupCall(string IMEI, string Phone)
        {
            if (!string.IsNullOrEmpty(IMEI) && CallDeviceDIC.TryGetValue(IMEI, out var cd))
                EndCall(cd, Phone, cd.SC?.LastCallStatus == SipCallStatus.DISCONNECTED);
        }

        static void EndCall(CallDevice cd, string Phone, bool TellModule)
        {
            CDR cdr;
            lock (cd) { cdr = cd.Cdr; cd.Cdr = null; }
            var sc = cd.SC;
            try
            {
                if (sc != null && sc.LastCallStatus != SipCallStatus.NULL && sc.LastCallStatus != SipCallStatus.DISCONNECTED)
                    sc.Hangup(RejectStatus(Global.UIM.SC.RejectCode));
                if (TellModule && cdr != null)
                    SendData(cd.SP, cd.Device.IMEI, CommandType.Call, new CallData() { CS = CallStatus.Hangup, DT = cdr.CdrType, Phone = Phone });
            }
            catch (Exception ex)
            {
                Global.Logger.Error($"HangupCall {cd.Device.IMEI} " + ex.ToString());
            }
            if (cdr != null)
                FinishCdr(cd, cdr, sc);
        }

        /// <summary>
        /// The checks before a SIP call is taken or placed; null when the device may call.
        /// </summary>
        static string NotReady(CallDevice cd)
        {
            var dev = cd.Device;
            if (Global.UIM.PauseAllCall)
                return "已暂停呼叫";
            if (!dev.IsInserted || !dev.IsEnableAudio)
                return "设备未就绪";
            if (cd.Cdr != null)
                return "通话中";
            if (dev.LastCallTime?.AddSeconds(Global.UIM.SC.DeviceCallOutInterval) > LocalNow)
                return "呼叫间隔未到";
            if (dev.MaxMin > 0 && dev.UsedMin >= dev.MaxMin && ThisMonth(dev.UsedMinTime))
                return "本月分钟数已用完";
            return null;
        }

        static bool ThisMonth(DateTimeOffset? Time) => Time?.ToString("yyyyMM") == LocalNow.ToString("yyyyMM");

        /// <summary>
        /// The reject options of the settings page (RejectCode and DeviceNotOKRejectCode).
        /// </summary>
        static SIPResponseStatusCodesEnum RejectStatus(int Code) => Code switch
        {
            1 => SIPResponseStatusCodesEnum.BusyHere,
            2 => SIPResponseStatusCodesEnum.TemporarilyUnavailable,
            3 => SIPResponseStatusCodesEnum.NotFound,
            _ => SIPResponseStatusCodesEnum.Decline,
        };

        static void StartCdr(CallDevice cd, DirectionType DT, string Caller, string Callee)
        {
            cd.Cdr = new CDR()
            {
                IMEI = cd.Device.IMEI,
                ICCID = cd.Device.ICCID,
                CdrType = DT,
                Caller = Caller,
                Callee = Callee,
                StartTime = LocalNow,
            };
            cd.Device.Caller = Caller;
            cd.Device.Callee = Callee;
            cd.Device.Status = "呼叫中";
        }

        /// <summary>
        /// Closes the record (seconds, status), counts it on the device (daily counters start again
        /// on a new day, UsedMin on a new month; talk time counts in started minutes), saves both,
        /// appends the record to CdrFilePath when IsSaveCdr, and files the recording.
        /// </summary>
        static void FinishCdr(CallDevice cd, CDR cdr, SIPClient sc)
        {
            var now = LocalNow;
            cdr.CallID ??= sc?.CallId;
            cdr.Codec ??= sc?.MediaCodec;
            cdr.EndTime = now;
            cdr.RingSec = (int)((cdr.AnswerTime ?? now) - cdr.StartTime).TotalSeconds;
            cdr.AnswerSec = cdr.AnswerTime == null ? 0 : (int)(now - cdr.AnswerTime.Value).TotalSeconds;
            cdr.Status ??= cdr.AnswerTime == null ? "未接通" : "已接通";

            var dev = cd.Device;
            if (dev.LastCallTime?.Date != now.Date)
            {
                dev.TodayMin = 0;
                dev.CallCount = 0;
                dev.AnsCount = 0;
            }
            if (!ThisMonth(dev.UsedMinTime))
            {
                dev.UsedMin = 0;
                dev.UsedMinTime = now;
            }
            var min = (cdr.AnswerSec + 59) / 60;
            dev.TodayMin += min;
            dev.UsedMin += min;
            dev.CallCount++;
            if (cdr.AnswerTime != null)
                dev.AnsCount++;
            dev.AnsRate = Math.Round(dev.AnsCount * 100d / dev.CallCount, 2);
            dev.LastCallTime = now;
            dev.Status = "已挂机";

            var json = JsonConvert.SerializeObject(cdr);
            Global.Logger.Info("CDR " + json);
            try
            {
                DbHelper.SaveData(cdr);
                DbHelper.SaveData(dev);
            }
            catch (Exception ex)
            {
                Global.Logger.Error($"CDR {cdr.IMEI} 保存话单失败 " + ex.Message);
            }
            if (Global.UIM.SC.IsSaveCdr && !string.IsNullOrWhiteSpace(Global.UIM.SC.CdrFilePath))
            {
                try
                {
                    File.AppendAllText(Global.UIM.SC.CdrFilePath, json + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    Global.Logger.Error($"CDR {cdr.IMEI} 写入话单文件失败 " + ex.Message);
                }
            }
            if (cdr.CallID != null)
                _ = SaveRecord(cdr);
        }

        /// <summary>
        /// The endpoint files the call's MP3 under its Call-ID once its recorder stops after the
        /// media closed: wait for it (at most 20 s) and write it to
        /// RecordPath/yyyyMMdd/HHmmss_IMEI_caller_callee.mp3.
        /// </summary>
        static async Task SaveRecord(CDR cdr)
        {
            try
            {
                byte[] mp3 = null;
                for (int i = 0; i < 100 && !AlsaAudioEndPoint.RecordStreamDIC.TryRemove(cdr.CallID, out mp3); i++)
                    await Task.Delay(200);
                if (mp3 == null)
                    return;
                var dir = Path.Combine(Global.RecordPath, cdr.StartTime.ToString("yyyyMMdd"));
                Directory.CreateDirectory(dir);
                await File.WriteAllBytesAsync(Path.Combine(dir, $"{cdr.StartTime:HHmmss}_{cdr.IMEI}_{cdr.Caller}_{cdr.Callee}.mp3"), mp3);
            }
            catch (Exception ex)
            {
                Global.Logger.Error($"CDR {cdr.IMEI} 保存录音失败 " + ex.Message);
            }
        }

        /// <summary>
        /// RinningType 2 (automatic): 180 (true) or 183 with SDP (false) from the last incoming
        /// INVITE's User-Agent. PBXs that bridge the call on to another leg (FreeSWITCH, Asterisk)
        /// get 183, so the mobile network's ringback reaches their caller; phones and softphones
        /// (and a missing User-Agent) get 180 and play their own ringback.
        /// </summary>
        public static bool GetIsRinning()
        {
            var ua = LastUserAgent ?? "";
            return !EarlyMediaAgents.Any(J => ua.Contains(J, StringComparison.OrdinalIgnoreCase));
        }

        static readonly string[] EarlyMediaAgents = ["FreeSWITCH", "Asterisk"];

        /// <summary>
        /// Posts the message as JSON to ReportMsgUrl in the background; a failure is only logged.
        /// IsNew: a message just received or sent (the only case the callers have).
        /// </summary>
        public static void ReportMsg(SMS Sms, bool IsNew)
        {
            var url = Global.UIM.SC.ReportMsgUrl;
            if (string.IsNullOrWhiteSpace(url))
                return;
            var json = JsonConvert.SerializeObject(Sms);
            _ = Task.Run(async () =>
            {
                try
                {
                    var r = await Global.HC.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
                    if (!r.IsSuccessStatusCode)
                        Global.Logger.Error($"ReportMsg {Sms.IMEI} 短信推送失败 {(int)r.StatusCode}");
                }
                catch (Exception ex)
                {
                    Global.Logger.Error($"ReportMsg {Sms.IMEI} 短信推送失败 " + ex.Message);
                }
            });
        }
    }
}
