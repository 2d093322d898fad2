/*
 * Reads framed data from a device serial port, splits it into JSON frames and handles each by
 * command: registering devices, tracking status, driving SIP calls and storing SMS. PortDIC (keyed
 * by port name) and CallDeviceDIC (keyed by IMEI) end up holding the same CallDevice object once a
 * DeviceInfo frame links them. LastPortDIC, DeviceRetryCount, CheckingDeviceDIC and
 * DeviceIsReCheck are updated along the way. A device must send a frame with its IMEI, then
 * DeviceInfo, before call and SMS frames are served. A failed frame is logged and skipped, while a
 * failed read leads to power-on retries and, past three, a restart and removal.
 */
using CCVoice.Server.Entitys;
using CCVoice.Server.Enums;
using NewLife;
using NewLife.Log;
using Newtonsoft.Json;
using LiteDB;
using CCVoice.Server.Tools;
using Microsoft.AspNetCore.Components;
using CCVoice.Server.SIP;
using System.Diagnostics;
using System.IO.Ports;
using System.Net.Http.Headers;
using System.Text;
using SIPSorcery.Net;
using CCVoiceComm.Entitys;
using CCVoiceComm.Enums;

namespace CCVoice.Server.Engines
{
    public static partial class Engine
    {
        /// <summary>
        /// Handles one data-received event for the given port. The port is passed in explicitly, so
        /// the handler does not depend on the event's sender. One call reads a single
        /// EOT-terminated chunk, which may hold several frames. Registration frames, call and SMS
        /// frames, and read errors all go through this one method, so it is the single writer of
        /// most per-port state here.
        /// </summary>
        static async Task Sp_DataReceived(SerialPort sp, object sender, SerialDataReceivedEventArgs e)
        {
            // The port name is the key for PortDIC, DeviceRetryCount and CheckingDeviceDIC.
            // Without a name nothing can be tracked, so the event is ignored.
            string PortName = sp.PortName;
            if (string.IsNullOrWhiteSpace(PortName))
                return;
            string RecString = string.Empty;
            try
            {
                // ReadTo returns the text before the EOT byte and drops the EOT itself, then STX,
                // EOT and NUL are trimmed from both ends. For example, a buffer holding
                // STX{A}STX{B}EOT is read as STX{A}STX{B} and trimmed to {A}STX{B}. ReadTo can
                // throw, for example on a closed port or a read timeout. Such errors fall through
                // to the outer catch, which runs the retry logic.
                RecString = sp.ReadTo("\u0004").Trim('\u0002', '\u0004', '\0');
                Global.Logger.Debug("Device DataReceived " + RecString);
                // Splitting on STX and EOT with empty entries removed turns {A}STX{B} into the two
                // frames {A} and {B}. Each frame is then handled on its own inside the loop.
                var Frames = RecString.Split(['\u0002', '\u0004'], StringSplitOptions.RemoveEmptyEntries);
                foreach (var Data in Frames)
                {
                    try
                    {

                        // Each piece is trimmed again so stray control bytes or NULs left around a
                        // frame do not break the JSON check below.
                        var Frame = Data.Trim('\u0002', '\u0004', '\0');
                        // Only text that starts like a JSON object is parsed. Frames reporting
                        // DATA_ERROR are dropped without any reply.
                        if (!Frame.StartsWith("{") || Frame.Contains("DATA_ERROR"))
                            continue;

                        // A frame that deserializes to null, or that has no command, is skipped
                        // quietly and has no effect on state.
                        var DD = JsonConvert.DeserializeObject<DeviceData>(Frame);
                        if (DD is null)
                            continue;
                        if (DD.Cmd is null)
                            continue;
                        // A frame without an IMEI means the device is not identified yet. Asking
                        // it to power on again makes it restart its handshake, and this frame is
                        // not processed further.
                        if (string.IsNullOrEmpty(DD.IMEI))
                        {
                            SendPoweron(sp);
                            continue;
                        }
                        // Keeps only the most recent port for each IMEI. A device moved to another
                        // port overwrites its old entry.
                        LastPortDIC[DD.IMEI] = sp;//记录每个设备的最后端口  
                        // A valid frame with an IMEI clears the port's failure count. The outer
                        // catch can then count read failures again from zero.
                        if (DeviceRetryCount.ContainsKey(PortName))
                            DeviceRetryCount.Remove(PortName);

                        // The first frame on a new port creates a placeholder CallDevice that
                        // knows only its IMEI. LocalPort and hardware details stay unset until a
                        // DeviceInfo frame arrives.
                        if (!PortDIC.ContainsKey(PortName))
                        {
                            var device = new CallDevice()
                            {
                                Port = PortName,
                                SP = sp,
                                Device = new CCVoiceDevice()
                                {
                                    IMEI = DD.IMEI,
                                },
                            };
                            // AddOrUpdate with a factory that returns the same device stores this
                            // placeholder even if another handler added an entry for the port
                            // first.
                            PortDIC.AddOrUpdate(PortName, device, (J, K) => device);
                        }
                        // For a device already linked by IMEI, every accepted frame acts as a
                        // heartbeat by refreshing LastreportTime.
                        if (!string.IsNullOrEmpty(DD.IMEI))
                            if (CallDeviceDIC.ContainsKey(DD.IMEI))
                            {
                                CallDeviceDIC[DD.IMEI].LastreportTime = LocalNow;
                            }


                        switch (DD.Cmd)
                        {
                            // DeviceControl replies from the device need no handling here.
                            case CommandType.DeviceControl:
                                break;
                            // Info payloads are not encrypted. Their text becomes the status of a
                            // registered device and is logged even when the IMEI is not registered
                            // yet.
                            case CommandType.Info:
                                if (!string.IsNullOrEmpty(DD.IMEI))
                                    if (CallDeviceDIC.ContainsKey(DD.IMEI))
                                        CallDeviceDIC[DD.IMEI].Device.Status = DD.Data.ToString();
                                Global.Logger.Info("Device DataReceived[" + DD.IMEI + "] " + DD.Data.ToString());
                                break;
                            case CommandType.DeviceInfo:
                                // The DeviceInfo payload is AES-decrypted with the USB key and the
                                // frame's IMEI, then parsed. This step is where a port-only
                                // placeholder becomes a fully identified device.
                                var DeviceInfo = JsonConvert.DeserializeObject<DeviceInfo>(CommTools.EncryptTools.AESDecrypt(DD.Data.ToString(), Global.USBKey, DD.IMEI, 16));
                                // Identification needs a non-empty decrypted IMEI and a known port
                                // entry. Otherwise the device is asked to power on again (see the
                                // else branch) and will resend its handshake.
                                if (!string.IsNullOrEmpty(DeviceInfo.IMEI) && PortDIC.ContainsKey(PortName))
                                {
                                    // Re-plugging keeps the existing CallDevice, with its call
                                    // state and counters, and only swaps in the new port name and
                                    // SerialPort. The port entry is then replaced by that object,
                                    // so both dictionaries share one instance again.
                                    if (CallDeviceDIC.ContainsKey(DeviceInfo.IMEI))
                                    {
                                        //支持拔插设备后仍不重启程序，重新识别时替换缓存对象。
                                        CallDeviceDIC[DeviceInfo.IMEI].Port = PortDIC[PortName].Port;
                                        CallDeviceDIC[DeviceInfo.IMEI].SP = PortDIC[PortName].SP;
                                        PortDIC[PortName] = CallDeviceDIC[DeviceInfo.IMEI];
                                    }
                                    else
                                    {
                                        // A device seen for the first time gets a new
                                        // CCVoiceDevice with a local port from GetPort, replacing
                                        // the placeholder's device. It is then registered in
                                        // CallDeviceDIC under the frame's IMEI.
                                        PortDIC[PortName].Device = new CCVoiceDevice()
                                        {
                                            IMEI = DD.IMEI,
                                            LocalPort = GetPort(DD.IMEI),
                                        };
                                        // The value stored is the same object held in PortDIC.
                                        // Later changes made through either dictionary therefore
                                        // show up in both.
                                        CallDeviceDIC.AddOrUpdate(DD.IMEI, PortDIC[PortName], (J, K) => PortDIC[PortName]);
                                    }
                                    // These fields are refreshed on every DeviceInfo, whether the
                                    // device is new or re-plugged. Audio stays off until a Setup
                                    // select frame confirms the port and audio binding and opens
                                    // it.
                                    PortDIC[PortName].Device.Port = PortName;
                                    PortDIC[PortName].Device.IsInserted = true;
                                    PortDIC[PortName].Device.ICCID = DeviceInfo.ICCID;
                                    PortDIC[PortName].Device.DeviceModel = DeviceInfo.Model;
                                    PortDIC[PortName].Device.FirmwareVersion = DeviceInfo.FirmwareVersion;
                                    PortDIC[PortName].Device.SN = DeviceInfo.SN;
                                    PortDIC[PortName].Device.IMSI = DeviceInfo.IMSI;
                                    PortDIC[PortName].Device.Model = DeviceInfo.Model;
                                    PortDIC[PortName].Device.CoreModel = DeviceInfo.CoreModel;
                                    PortDIC[PortName].Device.CoreVersion = DeviceInfo.CoreVersion;
                                    PortDIC[PortName].Device.IsEnableAudio = false;
                                    PortDIC[PortName].Device.UpdateTime = LocalNow;
                                    // Clears any pending recheck mark for this IMEI now that its
                                    // details are current.
                                    DeviceIsReCheck.Remove(DeviceInfo.IMEI);
                                    Global.Logger.Info("Device IMEI " + DeviceInfo.IMEI + " ● IMSI " + DeviceInfo.IMSI);
                                    if (!string.IsNullOrWhiteSpace(DeviceInfo.IMSI))
                                    {

                                        // The operator label comes from the IMSI prefix, and the
                                        // first matching branch wins. Any other prefix gets the
                                        // catch-all label. An empty or blank IMSI leaves the
                                        // previous Operator value unchanged.
                                        if (DeviceInfo.IMSI.StartsWith("46000") ||
                                                           DeviceInfo.IMSI.StartsWith("46002") ||
                                                           DeviceInfo.IMSI.StartsWith("46004") ||
                                                           DeviceInfo.IMSI.StartsWith("46007"))
                                        {
                                            //中国移动  
                                            PortDIC[PortName].Device.Operator = "中国移动";
                                        }
                                        else if (DeviceInfo.IMSI.StartsWith("46001") ||
                                                           DeviceInfo.IMSI.StartsWith("46006") ||
                                                           DeviceInfo.IMSI.StartsWith("46009"))
                                        {
                                            //中国联通  
                                            PortDIC[PortName].Device.Operator = "中国联通";
                                        }
                                        else if (DeviceInfo.IMSI.StartsWith("46003") ||
                                                 DeviceInfo.IMSI.StartsWith("46005") ||
                                                 DeviceInfo.IMSI.StartsWith("46011") ||
                                                 DeviceInfo.IMSI.StartsWith("46012"))
                                        {
                                            //中国电信  
                                            PortDIC[PortName].Device.Operator = "中国电信";
                                        }
                                        else if (DeviceInfo.IMSI.StartsWith("46020"))
                                        {
                                            //中国铁通  
                                            PortDIC[PortName].Device.Operator = "中国铁通";
                                        }
                                        else if (DeviceInfo.IMSI.StartsWith("46015"))
                                        {
                                            //中国广电  
                                            PortDIC[PortName].Device.Operator = "中国广电";
                                        }
                                        else
                                        {
                                            PortDIC[PortName].Device.Operator = "其他运营商";
                                        }
                                    }
                                    //识别完成
                                    CheckingDeviceDIC.Remove(PortName);
                                    // With the port out of the checking set, the device record is
                                    // stored only if no record with _id equal to the IMEI exists
                                    // yet, so an existing record is not updated here. A storage
                                    // error is logged, and the device stays registered in memory.
                                    Global.Logger.Info("Device Check Removed For Connected " + PortName);
                                    //保存至设备DB
                                    try
                                    {
                                        //入库设备信息
                                        if (!DbHelper.IsExistData<CCVoiceDevice>(
                                            BsonExpression.Create("_id=@0", DeviceInfo.IMEI), out var _))
                                            DbHelper.SaveData(PortDIC[PortName].Device);
                                    }
                                    catch (Exception ex)
                                    {
                                        Global.Logger.Error($"Device DataReceived {DD.IMEI} 保存设备信息至缓存失败。 " + ex.Message);
                                    }
                                }
                                else
                                {
                                    SendPoweron(sp);
                                }
                                break;
                            case CommandType.DeviceStatus:
                                // DeviceStatus carries SIM state, VoLTE state and signal strength.
                                // These are copied onto the device bound to this port.
                                var DevSt = JsonConvert.DeserializeObject<DeviceStatus>(CommTools.EncryptTools.AESDecrypt(DD.Data.ToString(), Global.USBKey, DD.IMEI, 16));
                                if (!string.IsNullOrEmpty(DD.IMEI))
                                    if (PortDIC.ContainsKey(PortName))
                                        if (PortDIC[PortName].Device != null)
                                        {
                                            PortDIC[PortName].Device.IsSimOK = DevSt.IsSimOK;
                                            PortDIC[PortName].Device.IsVolteOK = DevSt.IsVolteOK;
                                            PortDIC[PortName].Device.Rssi = DevSt.Rssi;

                                            // Once SIM and VoLTE are both ready, an empty ICCID
                                            // means the details are incomplete. The status is then
                                            // polled again, with a counter to limit how often.
                                            if (PortDIC[PortName].Device.IsSimOK && PortDIC[PortName].Device.IsVolteOK)
                                            {
                                                if (string.IsNullOrWhiteSpace(PortDIC[PortName].Device.ICCID))
                                                {
                                                    Global.Logger.Info($"{DD.IMEI} -> ICCID Is Empty , Reload. {PortDIC[PortName].ICCIDReloadCount}" + PortName);
                                                    // With the counter at 0 through 6, a new status
                                                    // request is scheduled. When an empty ICCID is
                                                    // reported with the counter already above 6 (7 or
                                                    // more), the device is restarted and dropped
                                                    // instead.
                                                    if (PortDIC[PortName].ICCIDReloadCount > 6)
                                                    {
                                                        // The restart and removal run on the thread pool and
                                                        // are not awaited, so this handler keeps going.
                                                        // DeleteDevice runs only if this task actually
                                                        // removed the port entry.
                                                        _ = Task.Run(() =>
                                                        {
                                                            SendRestartDevice(sp);
                                                            if (PortDIC.TryRemove(PortName, out CallDevice RemovedDevice))
                                                                DeleteDevice(RemovedDevice);
                                                        });
                                                    }
                                                    else
                                                    {
                                                        // Re-requests status after 500 ms without awaiting.
                                                        // The device's next DeviceStatus reply comes back
                                                        // through this same handler.
                                                        _ = Task.Delay(500).ContinueWith(async t =>
                                                        {
                                                            await SendData(sp, DD.IMEI, CommandType.DeviceStatus);
                                                        });
                                                    }
                                                    // The entry may have been removed by the task above.
                                                    if (PortDIC.TryGetValue(PortName, out var Reloading))
                                                        Reloading.ICCIDReloadCount++;
                                                }
                                                else
                                                {
                                                    // A non-empty ICCID resets the reload counter, so a
                                                    // later loss of ICCID starts counting from zero.
                                                    PortDIC[PortName].ICCIDReloadCount = 0;
                                                }
                                            }
                                        }
                                break;
                            // The device reports a handshake problem. The first response is a
                            // power-on request, and only if sending that throws is a reboot
                            // command sent and the port entry removed.
                            case CommandType.Reboot:
                                if (PortDIC.ContainsKey(PortName))
                                    if (PortDIC[PortName].Device != null)
                                    {
                                        PortDIC[PortName].Device.Status = "设备握手异常，重连中";
                                        Global.Logger.Info("设备握手异常，重连中[" + DD.IMEI + "] " + $"Port[{PortName}]");
                                        try
                                        {
                                            //只重启设备，保证程序端正常初始化及run状态
                                            SendPoweron(sp);
                                        }
                                        catch (Exception ex)
                                        {
                                            PortDIC[PortName].Device.Status = "设备握手异常，重启中";
                                            Global.Logger.Info("设备握手异常，重启中[" + DD.IMEI + "] " + $"Port[{PortName}] " + ex.ToString());
                                            try
                                            {
                                                await SendData(PortDIC[PortName].SP, DD.IMEI, CommandType.Reboot);
                                                // Waits one second after the reboot command before
                                                // the port entry is dropped.
                                                System.Threading.Thread.Sleep(1000);
                                            }
                                            catch (Exception ex2)
                                            {
                                                Global.Logger.Error("设备握手异常，重启失败[" + DD.IMEI + "] " + $"Port[{PortName}] " + ex2.ToString());
                                            }
                                            if (PortDIC.TryRemove(PortName, out CallDevice RemovedDevice))
                                                DeleteDevice(RemovedDevice);
                                        }
                                        // On either path, CheckDevice(true) is called to rescan
                                        // devices after the handling above.
                                        CheckDevice(true);
                                    }
                                break;
                            case CommandType.Call:
                                #region DataReceived Handle 呼叫
                                // Call frames need a registered IMEI and a known port. Otherwise
                                // an Error is sent back and the return ends the whole handler, so
                                // any later frames from the same read are not processed.
                                if (string.IsNullOrEmpty(DD.IMEI) || !CallDeviceDIC.ContainsKey(DD.IMEI) || !PortDIC.ContainsKey(PortName))
                                {
                                    await SendData(sp, DD.IMEI, CommandType.Call, new CallData() { CS = CallStatus.Error });
                                    return;
                                }
                                // The decrypted CallData carries a status (CS), a direction (DT)
                                // and the phone number. Each status is handled only for the
                                // direction it applies to.
                                var CD = JsonConvert.DeserializeObject<CallData>(CommTools.EncryptTools.AESDecrypt(DD.Data.ToString(), Global.USBKey, DD.IMEI, 16));
                                switch (CD.CS)
                                {
                                    // An outgoing call starts when the device reports Trying. It
                                    // is placed only if the device has a SIP client whose last
                                    // status is unset or DISCONNECTED. Otherwise, or if CallNumber
                                    // fails, the device gets an Error.
                                    case CallStatus.Trying:
                                        #region 外呼
                                        if (CD.DT != DirectionType.Outgoing)
                                            break;
                                        if (CallDeviceDIC.ContainsKey(DD.IMEI) && CallDeviceDIC[DD.IMEI].SC != null)
                                        {
                                            if (CallDeviceDIC[DD.IMEI].SC.LastCallStatus == default || CallDeviceDIC[DD.IMEI].SC.LastCallStatus == SipCallStatus.DISCONNECTED)
                                            {
                                                //A 接通
                                                if (!await CallNumber(CD.Phone, DD.IMEI))
                                                    //B 分机挂机
                                                    await SendData(PortDIC[PortName].SP, DD.IMEI, CommandType.Call, new CallData() { CS = CallStatus.Error });
                                            }
                                            else
                                            {
                                                await SendData(PortDIC[PortName].SP, DD.IMEI, CommandType.Call, new CallData() { CS = CallStatus.Error });
                                            }
                                        }
                                        else
                                        {
                                            //C 无分机
                                            await SendData(PortDIC[PortName].SP, DD.IMEI, CommandType.Call, new CallData() { CS = CallStatus.Error });
                                        }
                                        #endregion
                                        break;
                                    // An incoming call is ringing on the device. The SIP side is
                                    // accepted unless it is already CONNECTING, which leaves
                                    // nothing to do.
                                    case CallStatus.Rinning:
                                        #region 入呼
                                        if (CD.DT != DirectionType.Incoming)
                                            break;
                                        if (CallDeviceDIC.ContainsKey(DD.IMEI) && CallDeviceDIC[DD.IMEI].SC != null)
                                        {
                                            if (CallDeviceDIC[DD.IMEI].SC?.LastCallStatus == SipCallStatus.CONNECTING)
                                            {

                                            }
                                            else
                                            {
                                                //始终返回响铃，再自动接听，以解决部分手机先挂断的问题，但有些手机不识别180响铃，等待呼损  
                                                switch (Global.UIM.SC.RinningType)
                                                {
                                                    case 1: //section1:只返回SDP，解决手机不能响铃问题（播放回铃音）  
                                                        // Mode 1 accepts with ringing off, so only the
                                                        // session description is returned.
                                                        await CallDeviceDIC[DD.IMEI].SC?.Accept(false, Global.UIM.SC.CodecNegotiateMode);
                                                        CallDeviceDIC[DD.IMEI].Device.Status = "SessionProgress(SDP)";
                                                        break;
                                                    case 2: //section2:自动识别UA设备类型  
                                                        // Mode 2 lets GetIsRinning choose between ringing
                                                        // and session description only. The status text
                                                        // records which one was used.
                                                        var r = GetIsRinning();
                                                        await CallDeviceDIC[DD.IMEI].SC?.Accept(r, Global.UIM.SC.CodecNegotiateMode);
                                                        CallDeviceDIC[DD.IMEI].Device.Status = r ? "[Auto]Ringing" : "[Auto]SessionProgress(SDP)";
                                                        break;
                                                    case 0://default  
                                                    default:
                                                        // Mode 0 and any unknown value accept with ringing
                                                        // on.
                                                        await CallDeviceDIC[DD.IMEI].SC?.Accept(true, Global.UIM.SC.CodecNegotiateMode);
                                                        CallDeviceDIC[DD.IMEI].Device.Status = "Ringing";
                                                        break;
                                                }
                                                Global.Logger.Info($"Device {DD.IMEI} " +
                                                            $"[{CallDeviceDIC[DD.IMEI].Device.Caller}] [{CallDeviceDIC[DD.IMEI].Device.Callee}] Rinning！");

                                                // The negotiated codec is copied to the device and,
                                                // if a call record exists, to that record too.
                                                CallDeviceDIC[DD.IMEI].Device.MediaCodec = CallDeviceDIC[DD.IMEI].SC?.MediaCodec;
                                                if (CallDeviceDIC[DD.IMEI].Cdr != null)
                                                    CallDeviceDIC[DD.IMEI].Cdr.Codec = CallDeviceDIC[DD.IMEI].Device.MediaCodec;
                                            }
                                        }
                                        else
                                        {
                                            // A ringing device with no SIP client is told to hang
                                            // up, then asked to power on so it re-registers.
                                            await SendData(PortDIC[PortName].SP, DD.IMEI, CommandType.Call, new CallData() { CS = CallStatus.Hangup });
                                            SendPoweron(sp);
                                        }
                                        #endregion
                                        break;
                                    case CallStatus.Answer:
                                        #region 【接听↪】：设备摘机应答
                                        // For an outgoing call, the device answering only updates
                                        // the status. The SIP leg was already set up when the call
                                        // was placed.
                                        if (CD.DT == DirectionType.Outgoing)
                                        {
                                            if (!CallDeviceDIC.ContainsKey(DD.IMEI))
                                                break;
                                            CallDeviceDIC[DD.IMEI].Device.Status = "通话中";
                                        }
                                        else if (CD.DT == DirectionType.Incoming)
                                        {
                                            // This logging line runs before the key check below,
                                            // so it reads the device and its SC null-safely.
                                            Global.Logger.Info($"Device {DD.IMEI} Device Answered, Phone[{CD.Phone}] DT[{CallDeviceDIC.GetValueOrDefault(DD.IMEI)?.SC?.DT}] Callee[{CallDeviceDIC.GetValueOrDefault(DD.IMEI)?.Cdr?.Callee}]!");
                                            // For an incoming call, the SIP leg is answered unless
                                            // there is no client or it is already CONFIRMED. If
                                            // the answer fails, both sides are hung up.
                                            if (!CallDeviceDIC.ContainsKey(DD.IMEI))
                                                break;
                                            if (CallDeviceDIC[DD.IMEI].SC == null || CallDeviceDIC[DD.IMEI].SC.LastCallStatus == SipCallStatus.CONFIRMED)
                                                break;
                                            var Answered = await CallDeviceDIC[DD.IMEI].SC?.Answer(Global.UIM.SC.CodecNegotiateMode);
                                            if (!Answered)
                                            {
                                                HangupCall(DD.IMEI, CD.Phone);
                                                Global.Logger.Info("Device " + DD.IMEI + " SIP 应答出现异常，已挂断通话！");
                                            }
                                            else
                                                Global.Logger.Info($"Device {DD.IMEI} SIP Answer OK,Phone[{CD.Phone}] Callee[{CallDeviceDIC[DD.IMEI].Cdr?.Callee}]!");
                                        }

                                        #endregion
                                        break;
                                    case CallStatus.Hangup:
                                        #region 【挂机↪】：设备挂机！
                                        // A device hangup ends the SIP side through HangupCall. An
                                        // unknown device, or one without a SIP client, is asked to
                                        // power on instead.
                                        if (CallDeviceDIC.ContainsKey(DD.IMEI) && CallDeviceDIC[DD.IMEI].SC != null)
                                        {
                                            Global.Logger.Info($"HangupCall {DD.IMEI} Calling. Phone[{CD.Phone}] DT[{CallDeviceDIC[DD.IMEI].SC.DT}] Callee[{CallDeviceDIC[DD.IMEI].Cdr?.Callee}]!");
                                            HangupCall(DD.IMEI, CD.Phone);
                                        }
                                        else
                                        {
                                            Global.Logger.Info("Device " + DD.IMEI + " 未找到此设备，发起重新连接！");
                                            SendPoweron(sp);
                                        }
                                        #endregion
                                        break;
                                    case CallStatus.Error:
                                        #region 【异常↪】：设备呼叫失败（异常）
                                        // A failed call is hung up on the SIP side with no phone
                                        // number, and the device is sent a Hangup with the same
                                        // direction. That send is not awaited.
                                        if (CallDeviceDIC.ContainsKey(DD.IMEI) && CallDeviceDIC[DD.IMEI].SC != null)
                                        {
                                            HangupCall(DD.IMEI, null);
                                            Global.Logger.Info($"Device {DD.IMEI} " +
                                            $"呼叫失败！号码：{CD.Phone}");
                                            SendData(sp, DD.IMEI, CommandType.Call, new CallData() { CS = CallStatus.Hangup, DT = CD.DT });
                                        }
                                        else
                                        {
                                            Global.Logger.Info("Device " + DD.IMEI + " 未找到此设备，发起重新连接！");
                                            SendPoweron(sp);
                                        }
                                        #endregion
                                        break;
                                    default:
                                        break;
                                }
                                #endregion
                                break;
                            case CommandType.Sms:

                                #region DataReceived Handle 短信
                                // SMS frames need a registered IMEI. Otherwise the return ends the
                                // whole handler, including any remaining frames.
                                if (string.IsNullOrEmpty(DD.IMEI) || !CallDeviceDIC.ContainsKey(DD.IMEI))
                                    return;
                                var Sms = JsonConvert.DeserializeObject<SmsData>(CommTools.EncryptTools.AESDecrypt(DD.Data.ToString(), Global.USBKey, DD.IMEI, 16));
                                // A send command from the device is ignored. Received messages and
                                // send-status callbacks are recorded.
                                switch (Sms.SC)
                                {
                                    case SmsCmd.发送:
                                        break;
                                    case SmsCmd.接收:
                                        #region 当前仅由设备接收短信，尚支持设备主动发送短信
                                        // A received SMS is tagged with the device's current
                                        // ICCID. It is then stored in several places: the inbox
                                        // queue, the in-memory list, the database, and optionally
                                        // a report.
                                        var ReceivedSms = new SMS()
                                        {
                                            Id = ObjectId.NewObjectId(),
                                            IMEI = DD.IMEI,
                                            ICCID = CallDeviceDIC[DD.IMEI].Device.ICCID,
                                            Phone = Sms.Phone,
                                            Msg = Sms.Msg,
                                            Time = Sms.Time,
                                            SmsType = SmsCmd.接收,
                                        };

                                        var newInMsg = new MsgInBox
                                        {
                                            IMEI = ReceivedSms.IMEI,
                                            ICCID = ReceivedSms.ICCID,
                                            Sender = ReceivedSms.Phone,
                                            Msg = ReceivedSms.Msg,
                                            ReceiveTime = ReceivedSms.Time
                                        };
                                        // The inbox entry mirrors the SMS record, with the phone
                                        // number as sender.
                                        MsgInQueen.Enqueue(newInMsg);

                                        // Inserting at index 0 keeps the in-memory list newest
                                        // first.
                                        SL.Insert(0, ReceivedSms);
                                        Global.Logger.Info("Device DataReceived " + JsonConvert.SerializeObject(ReceivedSms));
                                        try
                                        {
                                            //入库短信
                                            DbHelper.SaveData(ReceivedSms);
                                        }
                                        catch (Exception ex)
                                        {
                                            Global.Logger.Error("Device DataReceived " + DD.IMEI + " 保存短信失败。" + ex.Message);
                                        }
                                        // Reporting each message depends on the IsReportMsg
                                        // setting and runs even if saving to the database failed.
                                        if (Global.UIM.SC.IsReportMsg)
                                            ReportMsg(ReceivedSms, true);//短信推送
                                        #endregion
                                        break;
                                    case SmsCmd.状态:
                                        #region SMS Status CallBack
                                        // Only send-status callbacks create a record, stored as a
                                        // sent message and queued to the outbox. Other status
                                        // types are ignored.
                                        if (Sms.ST == SmsStatusType.发送状态)
                                        {
                                            var SentSms = new SMS()
                                            {
                                                Id = ObjectId.NewObjectId(),
                                                IMEI = DD.IMEI,
                                                ICCID = CallDeviceDIC[DD.IMEI].Device.ICCID,
                                                Phone = Sms.Phone,
                                                Msg = Sms.Msg,
                                                Time = Sms.Time,
                                                SmsType = SmsCmd.发送,
                                            };

                                            var newOutMsg = new MsgOutBox
                                            {
                                                IMEI = SentSms.IMEI,
                                                ICCID = SentSms.ICCID,
                                                Receiver = SentSms.Phone,
                                                Msg = SentSms.Msg,
                                                SendTime = SentSms.Time
                                            };
                                            MsgOutQueen.Enqueue(newOutMsg);

                                            // As with received messages, the sent record goes to
                                            // the front of the list, is saved, and is reported if
                                            // enabled.
                                            SL.Insert(0, SentSms);
                                            try
                                            {
                                                //入库短信
                                                DbHelper.SaveData(SentSms);
                                            }
                                            catch (Exception ex)
                                            {
                                                Global.Logger.Error("Device DataReceived " + DD.IMEI + " 保存短信失败。" + ex.Message);
                                            }
                                            if (Global.UIM.SC.IsReportMsg)
                                                ReportMsg(SentSms, true);//短信推送
                                        }
                                        #endregion
                                        break;
                                    default:
                                        break;
                                }

                                #endregion
                                break;
                            // Setup frames are handled only for a port whose device is known. The
                            // decrypted SetupData is logged after the switch whatever its type.
                            case CommandType.Setup:
                                if (!string.IsNullOrEmpty(DD.IMEI))
                                    if (PortDIC.ContainsKey(PortName))
                                        if (PortDIC[PortName].Device != null)
                                        {
                                            var SetupData = JsonConvert.DeserializeObject<SetupData>(CommTools.EncryptTools.AESDecrypt(DD.Data.ToString(), Global.USBKey, DD.IMEI, 16));
                                            switch (SetupData.ST)
                                            {
                                                case SetupType.Select:
                                                    // A stored DeviceConnectInfo is compared with the
                                                    // current binding. The last COM port must equal this
                                                    // port, and both the last audio device and the last
                                                    // mic device must equal the bound ALSA device's
                                                    // UsbID.
                                                    if (SetupData.Key == nameof(DeviceSetupKeys.DeviceConnectInfo))
                                                    {
                                                        if (SetupData.Value != null)
                                                        {
                                                            var DCI = JsonConvert.DeserializeObject<Setup_DeviceConnectInfo>(SetupData.Value.ToString());
                                                            if (DCI.LastComPort == PortName && DCI.LastAudioDevice == PortDIC[PortName].Device?.AlsaDevice?.UsbID && DCI.LastMicDevice == PortDIC[PortName].Device?.AlsaDevice?.UsbID)
                                                            {
                                                                // When everything matches, the device is told to
                                                                // open audio and the flag is set, which makes the
                                                                // device usable for calls.
                                                                await SendData(sp, DD.IMEI, CommandType.DeviceControl, new ControlData() { DT = DeviceType.Audio, CT = ControlType.Open });
                                                                PortDIC[PortName].Device.IsEnableAudio = true;
                                                            }
                                                            else
                                                            {
                                                                // On a mismatch, the ALSA binding is cleared and the
                                                                // status shows that the device is being identified
                                                                // again. Audio stays off.
                                                                PortDIC[PortName].Device.AlsaDevice = null;
                                                                PortDIC[PortName].Device.Status = "绑定不匹配，重新识别中";
                                                                Global.Logger.Info($"绑定不匹配[{DD.IMEI}] {DCI.LastComPort}->{PortName} {DCI.LastAudioDevice}->{PortDIC[PortName].Device?.AlsaDevice?.UsbID} 重新识别中");
                                                            }
                                                        }
                                                    }
                                                    break;
                                                case SetupType.Update:
                                                    break;
                                                default:
                                                    break;
                                            }
                                            Global.Logger.Info("Device DataReceived " + JsonConvert.SerializeObject(SetupData));
                                        }
                                break;
                            // A power-on report resets the audio flag and the status. Audio is
                            // enabled again only after a later Setup check.
                            case CommandType.PowerOn:
                                #region DataReceived Handle 开机
                                if (string.IsNullOrEmpty(DD.IMEI) || !PortDIC.ContainsKey(PortName) || PortDIC[PortName].Device == null)
                                    break;
                                PortDIC[PortName].Device.IsEnableAudio = false;
                                PortDIC[PortName].Device.Status = "设备开机";
                                Global.Logger.Info("设备开机[" + DD.IMEI + "] " + $"Port[{PortName}]");
                                break;
                            #endregion
                            default:
                                break;
                        }

                    }
                    catch (OutOfMemoryException ex)
                    {
                        // Out of memory while handling a frame sets a UI tip and a log entry. The
                        // loop then continues with the next frame.
                        Global.UIM.DeviceDT.Tips = "内存不足！！无法创建新呼叫！";
                        string IMEI = PortDIC.ContainsKey(PortName) ? PortDIC[PortName].Device?.IMEI : null;
                        Global.Logger.Error("[" + IMEI + "] Device Error For Explain Data:内存不足！无法创建新呼叫 " + ex.ToString());
                    }
                    catch (FormatException ex)
                    {
                        // Format errors log the frame both as text and as UTF-8 hex, so
                        // non-printing bytes can be seen.
                        string IMEI = PortDIC.ContainsKey(PortName) ? PortDIC[PortName].Device?.IMEI : null;
                        Global.Logger.Error("[" + IMEI + "] Device Error For Explain Data " + ex.ToString());
                        Global.Logger.Error($"[{IMEI}] Device Error For Explain Data: " + $"Data:{Data} HEX:{IOHelper.ToHex(System.Text.Encoding.UTF8.GetBytes(Data))}");
                    }
                    catch (Exception ex)
                    {
                        // Any other per-frame error clears the port's input and output buffers, if
                        // the port is open, so leftover bytes are not read as the next frame.
                        string IMEI = PortDIC.ContainsKey(PortName) ? PortDIC[PortName].Device?.IMEI : null;
                        if (sp.IsOpen)
                        {
                            sp.DiscardInBuffer();
                            sp.DiscardOutBuffer();
                        }
                        Global.Logger.Error("[" + IMEI + "] 设备交互中出现异常 " + ex.ToString());
                        Global.Logger.Error($"[{IMEI}] 设备交互中出现异常 Data: " + $"Data:{Data} HEX:{IOHelper.ToHex(System.Text.Encoding.UTF8.GetBytes(Data))}");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed read or split lands here. Each failure adds one to the port's count. On
                // the first four failures the port is only asked to power on again after a
                // one-second pause.
                Global.Logger.Error($"Device Error For Receive Data From " + $"Port:{sp.PortName} IMEI[{((PortDIC.ContainsKey(sp.PortName) && PortDIC[sp.PortName].Device != null) ? PortDIC[sp.PortName].Device.IMEI : "?")}] " + ex.ToString());
                //删除异常设备
                try
                {
                    // Trace: failures one to four give counts 1 to 4. On the fifth, the count is
                    // 4, which is above 3, so the device is restarted, its count and port entry
                    // are removed, and devices are rechecked. The count then starts again at 1.
                    if (DeviceRetryCount.ContainsKey(PortName) && DeviceRetryCount[PortName] > 3)
                    {
                        SendRestartDevice(sp);
                        DeviceRetryCount.Remove(PortName);
                        if (PortDIC.TryRemove(PortName, out CallDevice RemovedDevice))
                            DeleteDevice(RemovedDevice);
                        CheckDevice(true);
                    }
                    System.Threading.Thread.Sleep(1000);
                    // The power-on request is sent on every failure, including right after a
                    // restart, and the count is updated after it.
                    SendPoweron(sp);
                    if (DeviceRetryCount.ContainsKey(PortName))
                        DeviceRetryCount[PortName]++;
                    else
                        DeviceRetryCount.TryAdd(PortName, 1);
                }
                catch (Exception)
                {
                    try
                    {
                        // If recovery itself throws, the device is restarted, its port entry is
                        // dropped and devices are rechecked. Errors from this last step are
                        // swallowed so the event handler cannot throw.
                        Global.Logger.Error($"设备数据接收异常，将断开设备，请重新插拔设备后再试。" + $"Port:{sp.PortName} IMEI[{((PortDIC.ContainsKey(sp.PortName) && PortDIC[sp.PortName].Device != null) ? PortDIC[sp.PortName].Device.IMEI : "?")}] " + ex.ToString());
                        SendRestartDevice(sp);
                        if (PortDIC.TryRemove(PortName, out CallDevice RemovedDevice))
                            DeleteDevice(RemovedDevice);
                        CheckDevice(true);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
