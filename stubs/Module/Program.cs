// Stand-in for a 4G module on a USB serial line: a socat pseudo-terminal pair, one end linked as /dev/ttyUSB<n>, speaking the framed, encrypted JSON protocol.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using CCVoice.Server.Entitys;
using CCVoice.Server.Enums;
using CCVoiceComm.Enums;
using Newtonsoft.Json;

// dotnet run --project stubs/Module -- [--port /dev/ttyUSB5] [--imei ...] [--iccid ...] [--imsi ...] [--rssi 25] [--key <USBKey>] [--answer 3]
// stdin: "sms <phone> <text>" (received SMS), "sent <phone> <text>" (send status callback), "call <phone>" (a phone calls in),
//        "hangup", "status", "unplug". Ctrl+C or SIGTERM unplugs as well.
string Opt(string name, string value) => args.SkipWhile(J => J != "--" + name).Skip(1).FirstOrDefault() ?? value;
string Port = Opt("port", "/dev/ttyUSB5"), IMEI = Opt("imei", "861234567890123"), ICCID = Opt("iccid", "89860012345678901234");
string IMSI = Opt("imsi", "460001234567890"), Key = Opt("key", "CCVoice-USB-Key");
int Rssi = int.Parse(Opt("rssi", "25")), AnswerSec = int.Parse(Opt("answer", "3"));
var Peer = $"/tmp/ccvoice-module-{Path.GetFileName(Port)}";

var Socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={Peer}"));
for (var i = 0; i < 100 && !(File.Exists(Port) && File.Exists(Peer)); i++)
    Thread.Sleep(50);
var Line = new FileStream(Peer, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, false);
Setup_DeviceConnectInfo Stored = null;
CallData Current = null;
var Unplugged = 0;

void Unplug()
{
    if (Interlocked.Exchange(ref Unplugged, 1) == 1) return;
    // The pseudo-terminals and their links go, which is how the server sees the module go.
    Socat.Kill();
    Socat.WaitForExit(2000);
    File.Delete(Port);
    File.Delete(Peer);
    Console.WriteLine($"unplugged {Port}");
}
var Signals = new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM, PosixSignal.SIGHUP }.Select(J => PosixSignalRegistration.Create(J, Ctx => Unplug())).ToList();

void Send(CommandType Cmd, object Data)
{
    var DD = new DeviceData { Cmd = Cmd, IMEI = IMEI, Data = Data == null ? null : CommTools.EncryptTools.AESEncrypt(JsonConvert.SerializeObject(Data), Key, IMEI, 16) };
    var Bytes = Encoding.UTF8.GetBytes("\u0002" + JsonConvert.SerializeObject(DD) + "\u0004");
    lock (Line)
        Line.Write(Bytes, 0, Bytes.Length);
    Console.WriteLine($"> {Cmd} {JsonConvert.SerializeObject(Data)}");
}

T Payload<T>(DeviceData DD) => JsonConvert.DeserializeObject<T>(CommTools.EncryptTools.AESDecrypt(DD.Data.ToString(), Key, DD.IMEI, 16));

void Call(CallStatus CS, DirectionType DT, string Phone)
{
    Current = CS == CallStatus.Hangup || CS == CallStatus.Error ? null : new CallData { CS = CS, DT = DT, Phone = Phone };
    Send(CommandType.Call, new CallData { CS = CS, DT = DT, Phone = Phone });
}

void Handle(DeviceData DD)
{
    Console.WriteLine($"< {DD.Cmd} {(DD.Data == null ? "" : DD.IMEI == IMEI ? CommTools.EncryptTools.AESDecrypt(DD.Data.ToString(), Key, IMEI, 16) : DD.Data)}");
    switch (DD.Cmd)
    {
        case CommandType.PowerOn:
            Send(CommandType.DeviceInfo, new DeviceInfo { IMEI = IMEI, SN = "SN" + IMEI[^6..], IsPowerOn = true, Model = "CCVoice-4G", FirmwareVersion = "1.0.0", CoreModel = "LTE-Cat1", CoreVersion = "1.0", ICCID = ICCID, IMSI = IMSI });
            break;
        case CommandType.DeviceStatus:
            Send(CommandType.DeviceStatus, new DeviceStatus { IsSimOK = true, IsVolteOK = true, IsNetOK = true, Rssi = Rssi });
            break;
        case CommandType.Setup:
            var SD = Payload<SetupData>(DD);
            if (SD.ST == SetupType.Update && SD.Key == "DeviceConnectInfo")
                Stored = JsonConvert.DeserializeObject<Setup_DeviceConnectInfo>(SD.Value.ToString());
            else if (SD.ST == SetupType.Select)
                Send(CommandType.Setup, new SetupData { ST = SetupType.Select, Key = SD.Key, Value = Stored });
            break;
        case CommandType.Call:
            var CD = Payload<CallData>(DD);
            if (CD.CS == CallStatus.Trying)
            {
                // Told to dial (a SIP caller wants this phone): it rings, and the far end answers a little later.
                Call(CallStatus.Rinning, DirectionType.Incoming, CD.Phone);
                Task.Delay(AnswerSec * 1000).ContinueWith(t =>
                {
                    if (Current?.Phone == CD.Phone && Current.DT == DirectionType.Incoming) Call(CallStatus.Answer, DirectionType.Incoming, CD.Phone);
                });
            }
            else if (CD.CS == CallStatus.Answer && Current != null)
                Call(CallStatus.Answer, Current.DT, Current.Phone);
            else if (CD.CS == CallStatus.Hangup || CD.CS == CallStatus.Error)
                Current = null;
            break;
        case CommandType.Sms:
            var Sms = Payload<SmsData>(DD);
            if (Sms.SC == SmsCmd.发送)
                Send(CommandType.Sms, new SmsData { SC = SmsCmd.状态, ST = SmsStatusType.发送状态, S = true, Phone = Sms.Phone, Msg = Sms.Msg, Time = DateTimeOffset.Now });
            break;
    }
}

new Thread(() =>
{
    var Frame = new StringBuilder();
    var Buf = new byte[4096];
    int N;
    try
    {
        while ((N = Line.Read(Buf, 0, Buf.Length)) > 0)
            foreach (var C in Encoding.UTF8.GetString(Buf, 0, N))
            {
                if (C == '\u0002') Frame.Clear();
                else if (C != '\u0004') Frame.Append(C);
                else
                {
                    try { Handle(JsonConvert.DeserializeObject<DeviceData>(Frame.ToString())); }
                    catch (Exception ex) { Console.WriteLine("bad frame: " + ex.Message); }
                    Frame.Clear();
                }
            }
    }
    catch (Exception) { }
}) { IsBackground = true }.Start();

Console.WriteLine($"module {IMEI} on {Port}");
string Input;
while ((Input = Console.ReadLine()) != null)
{
    var P = Input.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    switch (P.FirstOrDefault())
    {
        case "sms" when P.Length == 3:
            Send(CommandType.Sms, new SmsData { SC = SmsCmd.接收, Phone = P[1], Msg = P[2], Time = DateTimeOffset.Now });
            break;
        case "sent" when P.Length == 3:
            Send(CommandType.Sms, new SmsData { SC = SmsCmd.状态, ST = SmsStatusType.发送状态, S = true, Phone = P[1], Msg = P[2], Time = DateTimeOffset.Now });
            break;
        case "call" when P.Length >= 2:
            Call(CallStatus.Trying, DirectionType.Outgoing, P[1]);
            break;
        case "hangup" when Current != null:
            Call(CallStatus.Hangup, Current.DT, Current.Phone);
            break;
        case "status":
            Send(CommandType.DeviceStatus, new DeviceStatus { IsSimOK = true, IsVolteOK = true, IsNetOK = true, Rssi = Rssi });
            break;
        case "unplug":
            Unplug();
            return;
        default:
            Console.WriteLine("sms <phone> <text> | sent <phone> <text> | call <phone> | hangup | status | unplug");
            break;
    }
}
// stdin closed (run in the background): stay plugged in until a signal.
Thread.Sleep(Timeout.Infinite);
GC.KeepAlive(Signals);
