/*
 * Drives whole calls through the gateway's static Engine, Core and Global state against three
 * fakes. ModuleLine plays the module on its serial line, SipPeer plays the SIP server, and a
 * UdpClient on 26200 plays the server's RTP, while audio goes through the test card. xUnit makes a
 * new instance per test, so the constructor sets the static settings and joins the device afresh
 * each time, and Dispose undoes all of it. Each test runs one scenario (calls in each direction,
 * rejections, spent minutes, card loss or an SMS) and checks the SIP messages, the Call frames the
 * module gets, the stored CDR, the device counters and the recorded MP3.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using CCVoice.Server.Entitys;
using CCVoice.Server.Enums;
using CCVoice.Server.SIP;
using CCVoice.Server.Tools;
using CCVoice.Tests.Alsa;
using CCVoice.Tests.SIP;
using CCVoice.Tests.Support;
using CCVoiceComm.Enums;
using LiteDB;
using Newtonsoft.Json;
using SIPSorcery.Net;
using SIPSorcery.Sys;

namespace CCVoice.Tests.Calls;

using Engine = CCVoice.Server.Engines.Engine;

/// <summary>
/// A module on /dev/ttyUSB81 joined to the SIP account 8001 of the server this test plays (SipPeer) on
/// 127.0.0.1:26101 (device SIP port 26100, RTP 26500-26599, the server's RTP 26200), with the
/// stand-in sound card: calls both ways through Sp_DataReceived and the SIPClient's events.
/// </summary>
public sealed class CallTests : IDisposable
{
    const string IMEI = "860000000000081";
    const string Account = "8001";
    const string ICCID = "89860000000000000081";
    const int DevicePort = 26100;
    /// <summary>
    /// A LiteDB file of this test's own, deleted in Dispose.
    /// </summary>
    readonly string db = Path.Combine(Path.GetTempPath(), $"ccvoice-calls-{Guid.NewGuid():N}.db");
    readonly ModuleLine module = new("/dev/ttyUSB81");
    readonly SipPeer pbx = new(26101);
    /// <summary>
    /// Bound to 26200, the port the server's SDP offers in Answer and Invite, so the device's RTP
    /// arrives here.
    /// </summary>
    readonly UdpClient rtp = new(new IPEndPoint(IPAddress.Loopback, 26200));
    readonly CallDevice cd;

    public CallTests()
    {
        Global.USBKey = "calls-test-usb-key";
        Global.UIM = new UIModels();
        Global.UIM.SC.IsSaveUsbPortInfo = false;
        DbHelper.AppDBConnectString = db;
        // The device's RTP ports are taken from this range.
        Global.MainCore.RtpPortRange = new PortRange(26500, 26599);
        // 16000*30 = 480,000 bytes: 30 s of 8 kHz 16-bit mono at 16000 bytes a second, seeded so
        // every run captures the same noise.
        var capture = new byte[16000 * 30];
        new Random(1).NextBytes(capture);
        File.WriteAllBytes(AlsaStub.CaptureFile, capture);
        cd = Join();
    }

    /// <summary>
    /// The device as the program joins it: its stored record (SIP account) as Init loads it, its line
    /// found and identified by CheckDevice, the next CheckDevice binding it to the card that
    /// /proc/asound lists (stubs/alsa/with-card.sh) and the module confirming that binding (audio
    /// open), then one periodic pass, which makes its SIP client and hooks it to the module.
    /// </summary>
    CallDevice Join()
    {
        // Put straight into CallDeviceDIC as the stored record; its SIP server is the SipPeer on
        // loopback and its own SIP port is DevicePort.
        Engine.CallDeviceDIC[IMEI] = new CallDevice()
        {
            Device = new CCVoiceDevice() { IMEI = IMEI, SipAccount = Account, ServerHost = $"127.0.0.1:{pbx.Port}", IsRegster = false, LocalPort = DevicePort },
        };
        // Narrowed so CheckDevice probes only the test line; Dispose restores the default
        // patterns.
        Engine.PortPatterns = ["ttyUSB81"];
        Engine.CheckDevice(false);
        // The first CheckDevice powers the module on. The DeviceInfo reply identifies it, and
        // WaitFor polls until PortDIC holds the port marked inserted.
        Assert.NotNull(module.Next(CommandType.PowerOn));
        module.Send(CommandType.DeviceInfo, IMEI, new DeviceInfo { IMEI = IMEI, ICCID = ICCID });
        Assert.NotNull(WaitFor(() => Engine.PortDIC.TryGetValue(module.PortName, out var d) && d.Device.IsInserted ? d : null));

        Engine.CheckDevice(false);
        // The second CheckDevice sends two Setup frames. The first is an Update binding the port
        // to hw:CARD=X,DEV=0, the card /proc/asound lists, and the second is a Select.
        var stored = ModuleLine.Payload<SetupData>(module.Next(CommandType.Setup));
        Assert.Equal((SetupType.Update, "hw:CARD=X,DEV=0"), (stored.ST, Engine.PortDIC[module.PortName].Device.AlsaDevice?.AlsaDeviceName));
        Assert.Equal(SetupType.Select, ModuleLine.Payload<SetupData>(module.Next(CommandType.Setup)).ST);
        // The module answers the Select with the stored value under DeviceConnectInfo, and only
        // then does the device turn IsEnableAudio on.
        module.Send(CommandType.Setup, IMEI, new SetupData { ST = SetupType.Select, Key = "DeviceConnectInfo", Value = stored.Value });
        var device = WaitFor(() => Engine.PortDIC[module.PortName].Device.IsEnableAudio ? Engine.PortDIC[module.PortName] : null);
        Assert.NotNull(device);

        // Pass is private and static, so it is invoked through reflection; one pass must leave a
        // SIP client in SC.
        typeof(Engine).GetMethod("Pass", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        Assert.NotNull(device.SC);
        return device;
    }

    public void Dispose()
    {
        // Unplugged: the line closed and the SIP account stopped, then its transport.
        Engine.PortDIC.TryRemove(module.PortName, out _);
        // The port is taken out of PortDIC before the device is deleted.
        Engine.DeleteDevice(cd);
        // Shuts down the transport bound to DevicePort so the next test's join can bind it again.
        if (Core.STDIC.TryRemove(DevicePort, out var manager)) manager.Shutdown();
        Core.PortDeviceDIC.TryRemove(DevicePort, out _);
        Engine.PortPatterns = ["ttyUSB*", "ttyACM*"];
        Engine.PortDIC.Clear();
        Engine.CallDeviceDIC.Clear();
        Engine.LastPortDIC.Clear();
        Engine.CheckingDeviceDIC.Clear();
        Engine.DeviceRetryCount.Clear();
        Engine.SL.Clear();
        Engine.MsgInQueen.Clear();
        // A fresh UIModels drops every setting a test changed, such as CallInCaller, RejectCode
        // and PauseAllCall.
        Global.UIM = new UIModels();
        module.Dispose();
        pbx.Dispose();
        rtp.Dispose();
        File.Delete(db);
        // What the calls played to the stand-in card.
        File.Delete(AlsaStub.PlaybackFile);
    }

    /// <summary>The next Call frame the module receives, decrypted.</summary>
    CallData NextCall(int timeoutMs = 10000)
    {
        // Fails here, rather than on a null payload, when no Call frame comes in time.
        var frame = module.Next(CommandType.Call, timeoutMs);
        Assert.NotNull(frame);
        return ModuleLine.Payload<CallData>(frame);
    }

    static T WaitFor<T>(Func<T> get, int timeoutMs = 10000) where T : class
    {
        // Polls every 50 ms and returns null on timeout, so callers assert NotNull.
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        T value;
        while ((value = get()) == null && DateTime.UtcNow < until)
            Thread.Sleep(50);
        return value;
    }

    /// <summary>The call's MP3 appears once the media has closed.</summary>
    static byte[] AssertRecorded(CDR cdr)
    {
        // For example, a call started at 14:03:07 from 13912345678 to 8001 gives
        // 140307_860000000000081_13912345678_8001.mp3 in that day's yyyyMMdd folder.
        var mp3 = Path.Combine(Global.RecordPath, cdr.StartTime.ToString("yyyyMMdd"), $"{cdr.StartTime:HHmmss}_{IMEI}_{cdr.Caller}_{cdr.Callee}.mp3");
        // Waits up to 25 s for a non-empty file; the file is then deleted so recordings do not
        // pile up.
        Assert.NotNull(WaitFor(() => File.Exists(mp3) && new FileInfo(mp3).Length > 0 ? mp3 : null, 25000));
        var bytes = File.ReadAllBytes(mp3);
        File.Delete(mp3);
        return bytes;
    }

    [DllImport("libmp3lame.so.0")] static extern IntPtr hip_decode_init();
    [DllImport("libmp3lame.so.0")] static extern int hip_decode(IntPtr hip, byte[] mp3, nuint length, ref short left, ref short right);
    [DllImport("libmp3lame.so.0")] static extern int hip_decode_exit(IntPtr hip);

    /// <summary>An MP3's two channels, decoded by libmp3lame.</summary>
    static (short[] Left, short[] Right) DecodeMp3(byte[] mp3)
    {
        var hip = hip_decode_init();
        // hip_decode gets no buffer length, only a ref to left[n], so both arrays must hold every
        // sample the file decodes to; they are sized from the MP3's byte count.
        short[] left = new short[mp3.Length * 64 + 4608], right = new short[left.Length];
        var n = 0;
        // The first call takes the whole file, later ones what the decoder still holds: a call
        // stops at a frame that gives no samples, such as LAME's info frame.
        for (var length = (nuint)mp3.Length; ; length = 0)
        {
            // Passing ref left[n] hands the decoder a pointer to that element, so each call
            // appends after the samples decoded so far.
            var got = hip_decode(hip, mp3, length, ref left[n], ref right[n]);
            Assert.True(got >= 0, "not an MP3");
            if (got == 0 && length == 0)
                break;
            n += got;
        }
        hip_decode_exit(hip);
        Assert.True(n > 0, "no samples in the MP3");
        // Only the n decoded samples are returned.
        return (left[..n], right[..n]);
    }

    /// <summary>
    /// A sine of amplitude 8000, as SendTone sends, has an RMS of 8000/√2 ≈ 5657.
    /// </summary>
    static double Rms(short[] samples) => Math.Sqrt(samples.Average(x => (double)x * x));

    /// <summary>A 400 Hz PCMU tone from the server's RTP port to the device's (from its INVITE's SDP), a packet each 20 ms.</summary>
    void SendTone(string invite, int packets)
    {
        // The device's RTP port is read from the "m=audio <port>" line of the SDP in the message.
        var deviceRtp = new IPEndPoint(IPAddress.Loopback, int.Parse(System.Text.RegularExpressions.Regex.Match(invite, @"m=audio (\d+)").Groups[1].Value));
        var encoder = new AudioEncoder();
        // One period is 20 samples, which at 8 kHz is 400 Hz. The 160 samples of one 20 ms packet
        // encode to the 160-byte payload copied below.
        var tone = encoder.EncodeAudio(Enumerable.Range(0, 160).Select(i => (short)(8000 * Math.Sin(i * 2 * Math.PI / 20))).ToArray(), encoder.SupportedFormats[0]);
        for (ushort seq = 0; seq < packets; seq++)
        {
            var packet = new byte[12 + 160];
            // 0x80 sets RTP version 2 with no padding, extension or CSRCs. Byte 1 stays 0, which
            // means no marker and payload type 0.
            packet[0] = 0x80;
            packet[2] = (byte)(seq >> 8);
            packet[3] = (byte)seq;
            // The timestamp advances 160 samples per packet, so packet 3 carries 480, big-endian
            // in bytes 4 to 7; byte 11 makes the SSRC 1.
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(seq * 160)).CopyTo(packet, 4);
            packet[11] = 1;
            tone.CopyTo(packet, 12);
            rtp.Send(packet, packet.Length, deviceRtp);
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// The user part of the From URI: "&lt;sip:13912345678@host&gt;" gives 13912345678.
    /// </summary>
    static string FromUser(string request) => System.Text.RegularExpressions.Regex.Match(SipPeer.Header(request, "From"), "sip:([^@]*)@").Groups[1].Value;

    /// <summary>A 200 OK for the device's INVITE, with the server's SDP.</summary>
    static string Answer(string invite) => SipPeer.Reply(invite, "200 OK", "Content-Type: application/sdp\r\n", SipPeer.Sdp(26200, "0"));

    /// <summary>An INVITE from the server for the number, with a User-Agent when given.</summary>
    string Invite(string callId, string userAgent = null)
    {
        var invite = pbx.Request("INVITE", Account, "13800138000", callId, 1, null, DevicePort, SipPeer.Sdp(26200, "0"));
        // Inserts the User-Agent by text replacement, so it depends on the request holding exactly
        // "Max-Forwards: 70\r\n".
        return userAgent == null ? invite : invite.Replace("Max-Forwards: 70\r\n", $"Max-Forwards: 70\r\nUser-Agent: {userAgent}\r\n");
    }

    /// <summary>
    /// Polls the database until a CDR with this IMEI exists.
    /// </summary>
    static CDR StoredCdr() => WaitFor(() => DbHelper.IsExistData<CDR>(BsonExpression.Create("IMEI=@0", IMEI), out var c) ? c : null);

    [Fact]
    public void A_mobile_call_goes_to_SIP_from_the_real_caller_and_a_SIP_BYE_hangs_the_module_up()
    {
        var cdrFile = Path.Combine(Path.GetTempPath(), $"ccvoice-calls-{Guid.NewGuid():N}.cdr");
        // With CallInCaller 1 the INVITE's From carries the mobile caller's number; with the
        // default 0 it carries the account (see the refusal test).
        Global.UIM.SC.CallInCaller = 1;
        Global.UIM.SC.IsSaveCdr = true;
        Global.UIM.SC.CdrFilePath = cdrFile;
        try
        {
            module.Send(CommandType.Call, IMEI, new CallData { CS = CallStatus.Trying, DT = DirectionType.Outgoing, Phone = "13912345678" });

            var invite = pbx.Receive("INVITE ");
            Assert.StartsWith($"INVITE sip:{Account}@127.0.0.1:{pbx.Port} ", invite);
            Assert.Equal("13912345678", FromUser(invite));
            pbx.Send(Answer(invite), DevicePort);
            pbx.Receive("ACK ");

            var answer = NextCall();
            Assert.Equal((CallStatus.Answer, DirectionType.Outgoing), (answer.CS, answer.DT));

            // The card's capture reaches the server as PCMU RTP; the server's tone goes back to the card.
            var encoder = new AudioEncoder();
            var capture = File.ReadAllBytes(AlsaStub.CaptureFile);
            var sent = encoder.EncodeAudio(Enumerable.Range(0, capture.Length / 2).Select(i => BitConverter.ToInt16(capture, i * 2)).ToArray(), encoder.SupportedFormats[0]);
            rtp.Client.ReceiveTimeout = 5000;
            var from = new IPEndPoint(IPAddress.Any, 0);
            var packet = rtp.Receive(ref from);
            // Byte 1 masked with 0x7F is the payload type, where 0 is PCMU, and 160 payload bytes
            // are 20 ms.
            Assert.Equal((0, 12 + 160), (packet[1] & 0x7F, packet.Length));
            // The packet may start anywhere in the capture, so its payload only has to occur
            // somewhere in the encoded capture.
            Assert.Contains(Convert.ToHexString(packet, 12, 160), Convert.ToHexString(sent));
            SendTone(invite, 60);
            var deviceTag = SipPeer.Param(SipPeer.Header(invite, "From"), "tag");
            // The device placed this call, so the BYE's To tag is the tag from the device's own
            // From header.
            pbx.Send(pbx.Request("BYE", "pbx", Account, SipPeer.Header(invite, "Call-ID"), 1, deviceTag, DevicePort), DevicePort);
            pbx.Receive("SIP/2.0 200", "BYE");
            Assert.Equal(CallStatus.Hangup, NextCall().CS);

            var cdr = StoredCdr();
            Assert.NotNull(cdr);
            Assert.Equal((DirectionType.Outgoing, "13912345678", Account, SipPeer.Header(invite, "Call-ID"), "已接通"), (cdr.CdrType, cdr.Caller, cdr.Callee, cdr.CallID, cdr.Status));
            // Sixty tone packets at 20 ms take about 1.2 s, so the answered time is at least 1 s.
            Assert.InRange(cdr.AnswerSec, 1, 5);
            Assert.NotNull(cdr.AnswerTime);
            var d = cd.Device;
            // One call, answered: AnsRate 100. The short call counts as one minute both today and
            // in total.
            Assert.Equal((1, 1, 100d, 1, 1), (d.CallCount, d.AnsCount, d.AnsRate, d.TodayMin, d.UsedMin));
            Assert.NotNull(d.LastCallTime);
            Assert.Contains(cdr.CallID, WaitFor(() => File.Exists(cdrFile) ? File.ReadAllText(cdrFile) : null));

            // Both sides are in the MP3: the server's audio on the left, the card's on the right.
            var (left, right) = DecodeMp3(AssertRecorded(cdr));
            // The left channel carries the server's tone, whose RMS is about 5657, and the right
            // channel the card's capture noise; silence on either side stays under 1000.
            Assert.True(Rms(left) > 1000 && Rms(right) > 1000, $"left {Rms(left):F0}, right {Rms(right):F0}");
        }
        finally
        {
            File.Delete(cdrFile);
        }
    }

    [Fact]
    public void A_SIP_call_makes_the_module_dial_the_callee_and_a_PBX_gets_183()
    {
        // RinningType 2 with a FreeSWITCH User-Agent must give 183 rather than 180 when the module
        // reports ringing.
        Global.UIM.SC.RinningType = 2;
        pbx.Send(Invite("in-1", "FreeSWITCH-mod_sofia/1.10"), DevicePort);
        pbx.Receive("SIP/2.0 100");

        var dial = NextCall();
        Assert.Equal((CallStatus.Trying, DirectionType.Incoming, "13800138000"), (dial.CS, dial.DT, dial.Phone));

        module.Send(CommandType.Call, IMEI, new CallData { CS = CallStatus.Rinning, DT = DirectionType.Incoming, Phone = "13800138000" });
        var progress = pbx.Receive("SIP/2.0 18");
        Assert.StartsWith("SIP/2.0 183", progress);

        module.Send(CommandType.Call, IMEI, new CallData { CS = CallStatus.Answer, DT = DirectionType.Incoming, Phone = "13800138000" });
        pbx.Receive("SIP/2.0 200");
        Thread.Sleep(500);
        module.Send(CommandType.Call, IMEI, new CallData { CS = CallStatus.Hangup, DT = DirectionType.Incoming, Phone = "13800138000" });
        // The module's hangup makes the device send the BYE.
        pbx.Receive("BYE ");

        var cdr = StoredCdr();
        Assert.Equal((DirectionType.Incoming, Account, "13800138000", "in-1", "已接通"), (cdr.CdrType, cdr.Caller, cdr.Callee, cdr.CallID, cdr.Status));
        AssertRecorded(cdr);
    }

    [Fact]
    public void A_module_error_rejects_the_SIP_call_with_the_configured_code()
    {
        // RejectCode 1 is expected to map to 486 when the module reports an error.
        Global.UIM.SC.RejectCode = 1;
        pbx.Send(Invite("in-2"), DevicePort);
        Assert.Equal(CallStatus.Trying, NextCall().CS);

        module.Send(CommandType.Call, IMEI, new CallData { CS = CallStatus.Error, DT = DirectionType.Incoming, Phone = "13800138000" });
        var reject = pbx.Receive("SIP/2.0 4");
        Assert.StartsWith("SIP/2.0 486", reject);
        Assert.Equal(CallStatus.Hangup, NextCall().CS);

        var cdr = StoredCdr();
        // An unanswered call is stored with the unanswered status and 0 answer seconds.
        Assert.Equal(("未接通", 0), (cdr.Status, cdr.AnswerSec));
    }

    [Fact]
    public void A_paused_gateway_rejects_a_SIP_call_with_the_not_ready_code()
    {
        Global.UIM.PauseAllCall = true;
        // While calls are paused, DeviceNotOKRejectCode 3 is expected to give 404, and the module
        // gets no Call frame.
        Global.UIM.SC.DeviceNotOKRejectCode = 3;
        pbx.Send(Invite("in-3"), DevicePort);

        var reject = pbx.Receive("SIP/2.0 4");
        Assert.StartsWith("SIP/2.0 404", reject);
        Assert.Null(module.Next(CommandType.Call, 500));
        Assert.Null(cd.Cdr);
    }

    [Fact]
    public void A_device_out_of_minutes_places_no_SIP_call_and_the_module_gets_an_error()
    {
        cd.Device.MaxMin = 100;
        cd.Device.UsedMin = 100;
        // Used minutes equal the limit for the current period, so the call must stop before any
        // SIP is sent.
        cd.Device.UsedMinTime = DateTimeOffset.UtcNow;
        module.Send(CommandType.Call, IMEI, new CallData { CS = CallStatus.Trying, DT = DirectionType.Outgoing, Phone = "13912345678" });

        Assert.Equal(CallStatus.Error, NextCall().CS);
        // Receive fails through an xUnit assertion when no INVITE arrives; that failure is the
        // expected outcome here.
        Assert.Throws<Xunit.Sdk.XunitException>(() => pbx.Receive("INVITE "));
    }

    [Fact]
    public void A_SIP_refusal_of_a_mobile_call_gives_the_module_an_error_and_a_failed_record()
    {
        module.Send(CommandType.Call, IMEI, new CallData { CS = CallStatus.Trying, DT = DirectionType.Outgoing, Phone = "13912345678" });
        var invite = pbx.Receive("INVITE ");
        // CallInCaller 0: the device's own account calls.
        Assert.Equal(Account, FromUser(invite));
        pbx.Send(SipPeer.Reply(invite, "486 Busy Here"), DevicePort);

        Assert.Equal(CallStatus.Error, NextCall().CS);
        var cdr = StoredCdr();
        // A refused call counts as a call, but not as an answered one.
        Assert.Equal(("呼叫失败", 0, 1, 0), (cdr.Status, cdr.AnswerSec, cd.Device.CallCount, cd.Device.AnsCount));
    }

    [Fact]
    public void A_sound_card_gone_mid_call_hangs_up_both_sides()
    {
        // The stand-in card fails its playback writes with -EIO, as a pulled USB card does.
        File.Delete(AlsaStub.PlaybackFile);
        File.CreateSymbolicLink(AlsaStub.PlaybackFile, "/dev/full");
        try
        {
            module.Send(CommandType.Call, IMEI, new CallData { CS = CallStatus.Trying, DT = DirectionType.Outgoing, Phone = "13912345678" });
            var invite = pbx.Receive("INVITE ");
            pbx.Send(Answer(invite), DevicePort);
            Assert.Equal(CallStatus.Answer, NextCall().CS);
            // The far end's audio goes to the card.
            SendTone(invite, 50);

            // The device itself ends the SIP side with a BYE and tells the module to hang up, and
            // a recording is still made.
            pbx.Receive("BYE ");
            Assert.Equal(CallStatus.Hangup, NextCall().CS);
            AssertRecorded(StoredCdr());
        }
        finally
        {
            File.Delete(AlsaStub.PlaybackFile);
        }
    }

    [Fact]
    public void A_received_SMS_is_posted_to_the_report_url()
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:26960/report/");
        listener.Start();
        Global.UIM.SC.IsReportMsg = true;
        Global.UIM.SC.ReportMsgUrl = "http://127.0.0.1:26960/report/";
        // The listener is started and waiting before the SMS is sent; Assert.Same below checks the
        // request came within 10 s.
        var received = listener.GetContextAsync();

        module.Send(CommandType.Sms, IMEI, new SmsData { SC = SmsCmd.接收, Phone = "13800138000", Msg = "验证码 1234", Time = DateTimeOffset.UtcNow });

        Assert.Same(received, Task.WhenAny(received, Task.Delay(10000)).Result);
        var ctx = received.Result;
        var sms = JsonConvert.DeserializeObject<SMS>(new StreamReader(ctx.Request.InputStream).ReadToEnd());
        // Closing the response answers the POST.
        ctx.Response.Close();
        Assert.Equal("POST", ctx.Request.HttpMethod);
        // The ICCID comes from the DeviceInfo the module sent while joining.
        Assert.Equal(("13800138000", "验证码 1234", IMEI, ICCID), (sms.Phone, sms.Msg, sms.IMEI, sms.ICCID));
    }
}
