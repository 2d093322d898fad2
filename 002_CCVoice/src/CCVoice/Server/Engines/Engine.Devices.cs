using System.Collections.Concurrent;
using System.IO.Ports;
using System.Text;
using Alsa.Net;
using Alsa.Net.Entitys;
using CCVoice.Server.Entitys;
using CCVoice.Server.Entitys.ThridApiData;
using CCVoice.Server.Enums;
using CCVoice.Server.SIP;
using CCVoice.Server.Tools;
using LiteDB;
using Newtonsoft.Json;
using SIPSorcery.Sys;

namespace CCVoice.Server.Engines
{
    /// <summary>
    /// Start-up, the periodic pass and the serial lines of the modules.
    /// </summary>
    public static partial class Engine
    {
        /// <summary>device files under /dev that may be module lines (tests narrow it to their own)</summary>
        public static string[] PortPatterns = ["ttyUSB*", "ttyACM*"];

        /// <summary>
        /// Every serial port this engine has open, by name: being identified, identified, or both
        /// ends of a move while the old link still exists.
        /// </summary>
        static readonly ConcurrentDictionary<string, SerialPort> OpenPortDIC = new();

        /// <summary>per port: when status, the card binding and the SIP account API were last asked for</summary>
        static readonly ConcurrentDictionary<string, LineTimes> LineDIC = new();

        class LineTimes
        {
            public DateTimeOffset Status, Bind, Api;
        }

        static readonly object CheckLocker = new();
        static LinuxCmdEvent UsbWatch;

        /// <summary>seconds a new port has to identify itself before it is closed (and tried again later)</summary>
        const int CheckSeconds = 30;
        const int PassMilliseconds = 3000;

        /// <summary>
        /// Hooks a SIP client's call events to the module; written with the calls in Engine.Calls.cs.
        /// </summary>
        static partial void HookClient(CallDevice CD);

        static DateTimeOffset LocalNow => DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);

        public static void Init()
        {
            if (File.Exists(Global.ConfigPath))
                Global.UIM.SC = JsonConvert.DeserializeObject<SystemConfig>(File.ReadAllText(Global.ConfigPath)) ?? new();
            DbHelper.AppDBConnectString = Path.Combine(Global.LoadConfPath, "CCVoice.db");
            // The stored records come first, so a module identifying later reuses its record and
            // keeps its SIP settings.
            using (var DB = new LiteDatabase(DbHelper.AppDBConnectString))
            {
                foreach (var D in DB.GetCollection<CCVoiceDevice>(nameof(CCVoiceDevice)).FindAll())
                    CallDeviceDIC.TryAdd(D.IMEI, new CallDevice() { Device = D });
                SL.AddRange(DB.GetCollection<SMS>(nameof(SMS)).FindAll().OrderByDescending(J => J.Time));
            }
            Global.Logger.Info($"Engine Init: {CallDeviceDIC.Count} devices, {SL.Count} messages");
            Global.MainCore.Initialize(new PortRange(Global.UIM.SC.RtpStartPort, Global.UIM.SC.RtpEndPort));
            try
            {
                InitCronTask();
            }
            catch (Exception ex)
            {
                Global.Logger.Error("Engine Init 定时任务设置有误 " + ex.Message);
            }
        }

        /// <summary>
        /// Starts the USB watch and the periodic pass. The pass works only while the licence holds.
        /// </summary>
        public static void Start()
        {
            if (Global.UIM.SC.IsAutoCheckUSB)
            {
                UsbWatch = new LinuxCmdEvent();
                UsbWatch.OnMessageReceived += Line =>
                {
                    if (Global.IsAuthed && (Line.Contains(" add ") || Line.Contains(" remove ")))
                        Task.Run(() => CheckDevice(true));
                };
                UsbWatch.RunCommand("udevadm monitor --udev --subsystem-match=tty");
            }
            new Thread(() =>
            {
                while (!Global.IsStoping)
                {
                    if (Global.IsAuthed)
                    {
                        try
                        {
                            Pass();
                        }
                        catch (Exception ex)
                        {
                            Global.Logger.Error("Engine Pass " + ex.ToString());
                        }
                    }
                    Thread.Sleep(PassMilliseconds);
                }
            })
            { IsBackground = true, Name = "Engine Pass" }.Start();
        }

        static void Pass()
        {
            CheckDevice(false);
            foreach (var CD in PortDIC.Values.Where(J => J.Device?.IsInserted == true).Distinct().ToList())
            {
                var LT = LineDIC.GetOrAdd(CD.Port, _ => new LineTimes());
                try
                {
                    if (Global.UIM.SC.IsUseApi && LT.Api.AddMinutes(10) < LocalNow)
                    {
                        LT.Api = LocalNow;
                        GetSipInfo(CD);
                    }
                    if (LT.Status.AddSeconds(60) < LocalNow)
                    {
                        LT.Status = LocalNow;
                        SendData(CD.SP, CD.Device.IMEI, CommandType.DeviceStatus);
                    }
                    // Core clears SC when it restarts a port's transport, so a missing client is
                    // made again as well.
                    if (!string.IsNullOrWhiteSpace(CD.Device.SipAccount) && (CD.NeedUpdateAccount || CD.SC == null))
                    {
                        CD.NeedUpdateAccount = false;
                        CD.SC = Global.MainCore.UpdateAccount(CD, Global.UIM.SC.SipExpireTimeType == 0, CD.Device.RegInterval);
                        if (CD.SC != null)
                        {
                            CD.SC.OnRegistrationChanged += (C, IsRegistered, Message) =>
                            {
                                CD.IsTimeOut = !IsRegistered;
                                Global.Logger.Info($"Device {C.IMEI} SIP {C.UserName} Registered:{IsRegistered} {Message}");
                            };
                            HookClient(CD);
                        }
                    }
                    if (CD.SC != null)
                        CD.SC.AlsaDevice = CD.Device.AlsaDevice;
                    CD.Device.IsRegstered = CD.SC?.Account?.IsRegistered ?? false;
                }
                catch (Exception ex)
                {
                    Global.Logger.Error($"Device {CD.Device.IMEI} Pass " + ex.Message);
                }
            }
            CountDevices();
        }

        static void CountDevices()
        {
            int Count = 0, Inserted = 0, Enabled = 0, Calling = 0, NotOK = 0;
            foreach (var CD in CallDeviceDIC.Values)
            {
                Count++;
                var D = CD.Device;
                if (!D.IsInserted) continue;
                Inserted++;
                if (!D.IsEnable) continue;
                Enabled++;
                if (CD.SC != null && CD.SC.LastCallStatus != SipCallStatus.NULL && CD.SC.LastCallStatus != SipCallStatus.DISCONNECTED)
                    Calling++;
                else if (!D.IsSimOK || !D.IsVolteOK || !D.IsEnableAudio || (D.IsRegster && !D.IsRegstered))
                    NotOK++;
            }
            var DT = Global.UIM.DeviceDT;
            DT.Count = Count;
            DT.Inserted = Inserted;
            DT.Enabled = Enabled;
            DT.Calling = Calling;
            DT.NotOK = NotOK;
            DT.Idle = Enabled - Calling - NotOK;
        }

        /// <summary>
        /// Asks the SIP account API for the device's account (GetSipUrl?imei=...). A statusCode of
        /// 200 carries an account; anything else leaves the device as it is.
        /// </summary>
        static void GetSipInfo(CallDevice CD)
        {
            var Url = Global.UIM.SC.GetSipUrl + (Global.UIM.SC.GetSipUrl.Contains('?') ? "&" : "?") + "imei=" + Uri.EscapeDataString(CD.Device.IMEI);
            using var Cts = new CancellationTokenSource(10000);
            var DSI = System.Text.Json.JsonSerializer.Deserialize<DeviceSipInfo>(Global.HC.GetStringAsync(Url, Cts.Token).Result);
            if (DSI?.statusCode != 200)
            {
                Global.Logger.Info($"Device {CD.Device.IMEI} SIP 帐号接口无帐号 {DSI?.statusCode}");
                return;
            }
            var D = CD.Device;
            var Host = string.IsNullOrWhiteSpace(DSI.sipRealm) ? DSI.ipPort : DSI.sipRealm;
            var IsRegster = DSI.isRegster == null ? D.IsRegster : DSI.isRegster != 0;
            var LocalPort = DSI.localPort ?? D.LocalPort;
            if (D.SipAccount != DSI.sipPhone || D.SipPass != DSI.pwd || D.ServerHost != Host || D.IsRegster != IsRegster || D.LocalPort != LocalPort)
                CD.NeedUpdateAccount = true;
            D.SipAccount = DSI.sipPhone;
            D.SipPass = DSI.pwd;
            D.ServerHost = Host;
            D.IsRegster = IsRegster;
            D.LocalPort = LocalPort;
            if (DSI.usedMin != null) D.UsedMin = DSI.usedMin.Value;
            if (DSI.maxMin != null) D.MaxMin = DSI.maxMin.Value;
            DbHelper.SaveData(D);
            Global.Logger.Info($"Device {D.IMEI} SIP 帐号接口 {D.SipAccount}@{D.ServerHost}");
        }

        /// <summary>
        /// Opens the module lines not yet open and asks each for identification; closes lines
        /// that are gone or never identified; binds identified modules to a sound card.
        /// IsRecheck: something changed on the lines, so the binding is tried again at once.
        /// </summary>
        public static void CheckDevice(bool IsRecheck)
        {
            lock (CheckLocker)
            {
                Global.UIM.IsCheckingDevice = true;
                try
                {
                    foreach (var Name in OpenPortDIC.Keys)
                    {
                        if (!File.Exists(Name))
                        {
                            Global.Logger.Info("Device Port Removed " + Name);
                            DropPort(Name);
                        }
                        else if (CheckingDeviceDIC.TryGetValue(Name, out var Asked) && Asked.AddSeconds(CheckSeconds) < LocalNow)
                        {
                            Global.Logger.Info("Device Check TimeOut " + Name);
                            DropPort(Name);
                        }
                    }
                    // File.Exists skips links whose device is gone.
                    foreach (var Name in PortPatterns.SelectMany(J => Directory.GetFiles("/dev", J)).Where(File.Exists).Order())
                    {
                        if (!OpenPortDIC.ContainsKey(Name))
                            OpenPort(Name);
                    }
                    BindAudio(IsRecheck);
                }
                finally
                {
                    Global.UIM.IsCheckingDevice = false;
                }
            }
        }

        static void OpenPort(string Name)
        {
            var sp = new SerialPort(Name, 115200) { Encoding = Encoding.UTF8, ReadTimeout = 3000, WriteTimeout = 3000 };
            var ReadLock = new object();
            sp.DataReceived += (s, e) =>
            {
                // One read at a time per line, and again while whole frames wait in the buffer:
                // Sp_DataReceived takes one frame per call, and no new event comes for bytes the
                // port has already buffered.
                try
                {
                    lock (ReadLock)
                    {
                        while (sp.IsOpen && sp.BytesToRead > 0)
                            _ = Sp_DataReceived(sp, s, e);
                    }
                }
                catch (Exception ex)
                {
                    Global.Logger.Debug($"Device Port {Name} " + ex.Message);
                }
            };
            try
            {
                sp.Open();
                OpenPortDIC[Name] = sp;
                CheckingDeviceDIC[Name] = LocalNow;
                Global.Logger.Info("Device Check Port " + Name);
                SendPoweron(sp);
            }
            catch (Exception ex)
            {
                Global.Logger.Error($"Device Port {Name} 打开失败 " + ex.Message);
                OpenPortDIC.TryRemove(Name, out _);
                CheckingDeviceDIC.TryRemove(Name, out _);
                ClosePort(sp);
            }
        }

        static void DropPort(string Name)
        {
            CheckingDeviceDIC.TryRemove(Name, out _);
            if (PortDIC.TryRemove(Name, out var CD))
                DeleteDevice(CD);
            if (OpenPortDIC.TryRemove(Name, out var sp))
                ClosePort(sp);
        }

        static void ClosePort(SerialPort sp)
        {
            try
            {
                if (sp.IsOpen)
                    sp.Close();
                sp.Dispose();
            }
            catch (Exception ex)
            {
                Global.Logger.Error($"Device Port {sp.PortName} 关闭失败 " + ex.Message);
            }
        }

        /// <summary>
        /// Binds each identified module whose audio is not open to a sound card: a free card (the one
        /// saved for the line first when IsSaveUsbPortInfo) is stored on the module, then the module
        /// is asked for its stored binding, whose answer opens the audio or clears the card.
        /// </summary>
        static void BindAudio(bool IsRecheck)
        {
            Dictionary<string, AlsaDeviceInfo> Cards = null;
            foreach (var CD in PortDIC.Values.Where(J => J.Device?.IsInserted == true && !J.Device.IsEnableAudio).Distinct().ToList())
            {
                var LT = LineDIC.GetOrAdd(CD.Port, _ => new LineTimes());
                // Asked since the last identification and not yet answered: wait a while.
                if (!IsRecheck && LT.Bind > CD.Device.UpdateTime && LT.Bind.AddSeconds(CheckSeconds) > LocalNow)
                    continue;
                LT.Bind = LocalNow;
                var IMEI = CD.Device.IMEI;
                try
                {
                    if (CD.Device.AlsaDevice == null)
                    {
                        Cards ??= AlsaDeviceHelper.GetDeviceList();
                        var Used = PortDIC.Values.Select(J => J.Device?.AlsaDevice?.CardName).Where(J => J != null).ToHashSet();
                        var Saved = ReadUsbPortInfo();
                        var Card = Saved.TryGetValue(CD.Port, out var S) && Cards.ContainsKey(S.CardName) && !Used.Contains(S.CardName)
                            ? Cards[S.CardName] : Cards.Values.FirstOrDefault(J => !Used.Contains(J.CardName));
                        if (Card == null)
                        {
                            CD.Device.Status = "未找到可用声卡";
                            continue;
                        }
                        CD.Device.AlsaDevice = Card;
                        DbHelper.SaveData(CD.Device);
                        if (Global.UIM.SC.IsSaveUsbPortInfo)
                        {
                            Saved[CD.Port] = Card;
                            File.WriteAllText(UsbPortInfoPath, JsonConvert.SerializeObject(Saved));
                        }
                        Global.Logger.Info($"Device {IMEI} Port[{CD.Port}] 绑定声卡 {Card.CardName} {Card.UsbID}");
                        SendData(CD.SP, IMEI, CommandType.Setup, new SetupData()
                        {
                            ST = SetupType.Update,
                            Key = nameof(DeviceSetupKeys.DeviceConnectInfo),
                            Value = new Setup_DeviceConnectInfo() { LastComPort = CD.Port, LastMicDevice = Card.UsbID, LastAudioDevice = Card.UsbID },
                        });
                    }
                    SendData(CD.SP, IMEI, CommandType.Setup, new SetupData() { ST = SetupType.Select, Key = nameof(DeviceSetupKeys.DeviceConnectInfo) });
                }
                catch (Exception ex)
                {
                    Global.Logger.Error($"Device {IMEI} 绑定声卡失败 " + ex.Message);
                }
            }
        }

        static string UsbPortInfoPath => Path.Combine(Global.LoadConfPath, "UsbPortInfo.json");

        /// <summary>port → sound card, as last bound (empty unless IsSaveUsbPortInfo)</summary>
        static Dictionary<string, AlsaDeviceInfo> ReadUsbPortInfo()
        {
            if (Global.UIM.SC.IsSaveUsbPortInfo && File.Exists(UsbPortInfoPath))
                return JsonConvert.DeserializeObject<Dictionary<string, AlsaDeviceInfo>>(File.ReadAllText(UsbPortInfoPath)) ?? new();
            return new();
        }

        /// <summary>
        /// Drops a module from its line: the line is closed, the SIP account stopped, and the record
        /// stays in CallDeviceDIC as not inserted, so a replugged module finds it again. A module
        /// still listed on its line (it has since identified on another one) is kept.
        /// </summary>
        public static void DeleteDevice(CallDevice CD)
        {
            if (CD == null || (CD.Port != null && PortDIC.TryGetValue(CD.Port, out var Live) && Live == CD))
                return;
            var IMEI = CD.Device?.IMEI;
            Global.Logger.Info($"Device Removed {IMEI} Port[{CD.Port}]");
            if (CD.Device != null)
            {
                CD.Device.IsInserted = false;
                CD.Device.IsEnableAudio = false;
                CD.Device.IsRegstered = false;
                CD.Device.Status = "设备已移除";
            }
            if (CD.SC != null)
            {
                Global.MainCore.RemoveAccount(CD.SC);
                CD.SC = null;
            }
            CD.NeedUpdateAccount = true;
            if (IMEI != null && LastPortDIC.TryGetValue(IMEI, out var Last) && Last == CD.SP)
                LastPortDIC.TryRemove(IMEI, out _);
            if (CD.Port != null)
            {
                LineDIC.TryRemove(CD.Port, out _);
                CheckingDeviceDIC.TryRemove(CD.Port, out _);
                DeviceRetryCount.TryRemove(CD.Port, out _);
                if (OpenPortDIC.TryGetValue(CD.Port, out var sp) && sp == CD.SP)
                    OpenPortDIC.TryRemove(CD.Port, out _);
            }
            if (CD.SP != null)
                ClosePort(CD.SP);
        }

        /// <summary>
        /// The local SIP port stored for this IMEI, else 5060.
        /// </summary>
        public static int GetPort(string IMEI)
        {
            return DbHelper.IsExistData<CCVoiceDevice>(BsonExpression.Create("_id=@0", IMEI), out var D) ? D.LocalPort : 5060;
        }

        /// <summary>
        /// Closes every line and stops the USB watch (LifeService, on stop).
        /// </summary>
        internal static void Stop()
        {
            UsbWatch?.Stop();
            foreach (var Name in OpenPortDIC.Keys)
                if (OpenPortDIC.TryRemove(Name, out var sp))
                    ClosePort(sp);
            LineDIC.Clear();
        }
    }

    /// <summary>
    /// Stops the engine with the web host.
    /// </summary>
    public class LifeService : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Global.IsStoping = true;
            Global.Logger.Info("LifeService Stopping");
            Engine.Stop();
            Global.MainCore.Dispose();
            return Task.CompletedTask;
        }
    }
}
