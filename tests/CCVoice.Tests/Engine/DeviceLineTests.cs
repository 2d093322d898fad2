/*
 * Drives the server's device engine against fake module lines: each test plugs a ModuleLine on a
 * /dev/ttyUSB7x path. A CheckDevice scan or the periodic pass started by Engine.Start greets the
 * line with PowerOn, and the test answers with encrypted DeviceInfo, DeviceStatus, Sms or Setup
 * frames. It then waits for the engine's static dictionaries, lists, queues and LiteDB file to
 * reflect those frames. Because Engine and Global are static, the constructor points them at a
 * fresh database file and a port pattern covering only these lines, and Dispose stops the engine,
 * closes every line and resets all shared state. Identify is the handshake most tests build on,
 * and WaitUntil polls because frames are handled asynchronously.
 */
using CCVoice.Server.Engines;
using CCVoice.Server.Entitys;
using CCVoice.Server.Enums;
using CCVoice.Server.Tools;
using CCVoice.Tests.Support;
using LiteDB;

namespace CCVoice.Tests.Engine;

using Engine = CCVoice.Server.Engines.Engine;

/// <summary>
/// Modules on pseudo-terminal lines (/dev/ttyUSB70..79), found and answered by Engine.CheckDevice,
/// the periodic pass and Sp_DataReceived.
/// </summary>
public sealed class DeviceLineTests : IDisposable
{
    /// <summary>
    /// Shared by every test, so frames, CallDeviceDIC lookups and the stored record's _id all use
    /// the same value.
    /// </summary>
    const string IMEI = "861234567890123";
    const string ICCID = "89860112345678901234";
    /// <summary>
    /// One database file per test instance ("N" gives 32 hex digits without dashes), deleted at the
    /// end of Dispose.
    /// </summary>
    readonly string DbFile = Path.Combine(Path.GetTempPath(), $"ccvoice-engine-{Guid.NewGuid():N}.db");
    /// <summary>
    /// Every plugged line is recorded so Dispose can close it even when a test fails early.
    /// </summary>
    readonly List<ModuleLine> Lines = [];
    /// <summary>
    /// Set only by the test that runs Engine.Start, so Dispose knows it must wait for the pass to
    /// stop.
    /// </summary>
    bool Started;

    public DeviceLineTests()
    {
        // The engine decrypts module payloads with this key; a payload encrypted with another key
        // is ignored, as Undecryptable_device_info_is_ignored_and_the_line_still_works checks.
        Global.USBKey = "test-usb-key";
        DbHelper.AppDBConnectString = DbFile;
        // "ttyUSB7*" matches /dev/ttyUSB70 to 79 only, so neither real ports nor HostTests'
        // /dev/ttyUSB80 are opened; Dispose restores the default patterns.
        Engine.PortPatterns = ["ttyUSB7*"];
        Global.UIM.SC.IsAutoCheckUSB = false;
        Global.UIM.SC.IsSaveUsbPortInfo = false;
        // Only tests set this: the licence check is what normally does.
        Global.IsAuthed = true;
    }

    /// <summary>
    /// Creates a fake module line and records it for cleanup; nothing happens until a scan opens
    /// it.
    /// </summary>
    ModuleLine Plug(string port)
    {
        var line = new ModuleLine(port);
        Lines.Add(line);
        return line;
    }

    /// <summary>The server asks the new line for identification; the module answers with its DeviceInfo.</summary>
    CallDevice Identify(ModuleLine line, string imei = IMEI)
    {
        // A scan with false opens the unknown line and sends PowerOn, which must be read before
        // the module answers.
        Engine.CheckDevice(false);
        Assert.NotNull(line.Next(CommandType.PowerOn));
        line.Send(CommandType.DeviceInfo, imei, new DeviceInfo { IMEI = imei, ICCID = ICCID, IMSI = "460011234567890", Model = "M100" });
        // The port check matters when the IMEI is already known from another line: the entry
        // exists at once, but only moves to this port once the frame is handled.
        WaitUntil(() => Engine.CallDeviceDIC.TryGetValue(imei, out var cd) && cd.Device.IsInserted && cd.Port == line.PortName);
        return Engine.CallDeviceDIC[imei];
    }

    /// <summary>
    /// Polls every 50 ms until done or the deadline; with 5000 ms that is about 100 checks. The
    /// final Assert evaluates once more, so a timeout fails the test instead of hanging it.
    /// </summary>
    static void WaitUntil(Func<bool> done, int ms = 5000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done() && DateTime.UtcNow < until)
            Thread.Sleep(50);
        Assert.True(done());
    }

    [Fact]
    public void Pass_identifies_a_module_stores_it_and_counts_it()
    {
        var line = Plug("/dev/ttyUSB70");
        // Set before Start, so Dispose still waits for the pass if an assertion below fails.
        Started = true;
        Engine.Start();
        // The pass runs on its own schedule, so this wait allows 10 s instead of Next's default.
        Assert.NotNull(line.Next(CommandType.PowerOn, 10000));
        line.Send(CommandType.DeviceInfo, IMEI, new DeviceInfo { IMEI = IMEI, ICCID = ICCID, IMSI = "460011234567890", Model = "M100" });
        // The pass asks the identified module for its status.
        Assert.NotNull(line.Next(CommandType.DeviceStatus, 10000));
        line.Send(CommandType.DeviceStatus, IMEI, new DeviceStatus { IsSimOK = true, IsVolteOK = true, Rssi = 23 });

        // Rssi and the Inserted count are updated after the status reply is handled, so both are
        // awaited before anything is read.
        WaitUntil(() => Engine.CallDeviceDIC.TryGetValue(IMEI, out var cd) && cd.Device.Rssi == 23 && Global.UIM.DeviceDT.Inserted == 1, 10000);
        var d = Engine.CallDeviceDIC[IMEI].Device;
        Assert.Equal("/dev/ttyUSB70", d.Port);
        Assert.Equal(ICCID, d.ICCID);
        Assert.Equal("中国联通", d.Operator);
        // The device record is keyed by IMEI (_id).
        Assert.True(DbHelper.IsExistData<CCVoiceDevice>(BsonExpression.Create("_id=@0", IMEI), out var stored));
        Assert.Equal("M100", stored.DeviceModel);
        var dt = Global.UIM.DeviceDT;
        Assert.Equal(1, dt.Count);
        Assert.Equal(1, dt.Enabled);
        // No sound card and no SIP account here: inserted, but not fit for calls.
        Assert.Equal(1, dt.NotOK);
        Assert.Equal(0, dt.Idle);
    }

    [Fact]
    public void Received_sms_goes_to_list_database_and_inbox_queue()
    {
        var line = Plug("/dev/ttyUSB71");
        Identify(line);
        // A fixed UTC time, so the inbox entry's ReceiveTime can be compared exactly.
        var time = new DateTimeOffset(2026, 5, 1, 8, 30, 0, TimeSpan.Zero);
        line.Send(CommandType.Sms, IMEI, new SmsData { SC = SmsCmd.接收, Phone = "13800138000", Msg = "验证码 1234", Time = time });

        // One received message lands in SL, the database and MsgInQueen; each is checked in turn.
        WaitUntil(() => Engine.SL.Count == 1);
        var sms = Engine.SL[0];
        Assert.Equal(("13800138000", "验证码 1234", IMEI, ICCID), (sms.Phone, sms.Msg, sms.IMEI, sms.ICCID));
        Assert.True(DbHelper.IsExistData<SMS>(BsonExpression.Create("_id=@0", sms.Id), out var stored));
        Assert.Equal("验证码 1234", stored.Msg);
        Assert.True(Engine.MsgInQueen.TryDequeue(out var inbox));
        Assert.Equal(("13800138000", time), (inbox.Sender, inbox.ReceiveTime));
    }

    [Fact]
    public void Unplugged_module_is_dropped_and_its_record_kept()
    {
        var line = Plug("/dev/ttyUSB72");
        var cd = Identify(line);
        // Closing the fake line plays an unplug; nothing changes until the next scan notices it.
        line.Dispose();

        Engine.CheckDevice(false);
        WaitUntil(() => !Engine.PortDIC.ContainsKey("/dev/ttyUSB72") && !cd.Device.IsInserted);
        // The port is closed, but the same CallDevice stays in CallDeviceDIC, so the module's
        // record survives the unplug.
        Assert.False(cd.SP.IsOpen);
        Assert.Same(cd, Engine.CallDeviceDIC[IMEI]);
    }

    [Fact]
    public void Undecryptable_device_info_is_ignored_and_the_line_still_works()
    {
        var line = Plug("/dev/ttyUSB73");
        Engine.CheckDevice(false);
        Assert.NotNull(line.Next(CommandType.PowerOn));
        // Encrypted with another module key: no reply, no device.
        var wrong = CommTools.EncryptTools.AESEncrypt(Newtonsoft.Json.JsonConvert.SerializeObject(new DeviceInfo { IMEI = IMEI }), "another-key", IMEI, 16);
        // SendRaw bypasses ModuleLine's own encryption, so the wrongly keyed payload reaches the
        // engine unchanged.
        line.SendRaw(Newtonsoft.Json.JsonConvert.SerializeObject(new DeviceData { Cmd = CommandType.DeviceInfo, IMEI = IMEI, Data = wrong }));

        // 1.5 s of silence counts as no reply.
        Assert.Null(line.Next(1500));
        Assert.False(Engine.CallDeviceDIC.ContainsKey(IMEI));
        // A correctly encrypted frame is still accepted afterwards, so the rejected one left the
        // line usable.
        line.Send(CommandType.DeviceInfo, IMEI, new DeviceInfo { IMEI = IMEI, ICCID = ICCID });
        WaitUntil(() => Engine.CallDeviceDIC.TryGetValue(IMEI, out var cd) && cd.Device.IsInserted);
    }

    [Fact]
    public void Frame_without_imei_is_answered_with_power_on()
    {
        var line = Plug("/dev/ttyUSB74");
        Engine.CheckDevice(false);
        Assert.NotNull(line.Next(CommandType.PowerOn));
        // A raw frame with null IMEI and Data; the engine answers with another PowerOn instead of
        // registering the port.
        line.SendRaw("{\"Cmd\":2,\"IMEI\":null,\"Data\":null}");
        Assert.NotNull(line.Next(CommandType.PowerOn));
        // PortDIC gains an entry only once a module has identified itself.
        Assert.False(Engine.PortDIC.ContainsKey("/dev/ttyUSB74"));
    }

    [Fact]
    public void Frames_arriving_in_one_burst_are_all_handled()
    {
        var line = Plug("/dev/ttyUSB75");
        Engine.CheckDevice(false);
        Assert.NotNull(line.Next(CommandType.PowerOn));
        // Builds a frame by hand: DeviceData JSON whose Data is the payload's JSON AES-encrypted
        // with Global.USBKey.
        string Frame(CommandType cmd, object data) => Newtonsoft.Json.JsonConvert.SerializeObject(new DeviceData
        {
            Cmd = cmd,
            IMEI = IMEI,
            Data = CommTools.EncryptTools.AESEncrypt(Newtonsoft.Json.JsonConvert.SerializeObject(data), Global.USBKey, IMEI, 16),
        });
        // Both frames in one write: the second waits in the port's buffer after the first is read.
        line.SendRaw(Frame(CommandType.DeviceInfo, new DeviceInfo { IMEI = IMEI, ICCID = ICCID }) + "\u0004\u0002" + Frame(CommandType.DeviceStatus, new DeviceStatus { IsSimOK = true, Rssi = 17 }));

        // Rssi 17 comes only from the second frame, so reaching it proves the buffered frame was
        // handled too.
        WaitUntil(() => Engine.CallDeviceDIC.TryGetValue(IMEI, out var cd) && cd.Device.Rssi == 17);
    }

    [Fact]
    public void Module_moved_to_another_line_stays_there_when_the_old_link_goes()
    {
        var old = Plug("/dev/ttyUSB76");
        var cd = Identify(old);
        // Replugged: the module shows up on a new line before the old one is noticed gone.
        var moved = Plug("/dev/ttyUSB77");
        // The IMEI is already in CallDeviceDIC, so the new line reuses the same CallDevice;
        // Identify's port check waits for the move.
        Assert.Same(cd, Identify(moved));
        old.Dispose();

        // The scan drops the stale /dev/ttyUSB76 entry but must not mark the moved module
        // uninserted or close its new port.
        Engine.CheckDevice(false);
        WaitUntil(() => !Engine.PortDIC.ContainsKey("/dev/ttyUSB76"));
        Assert.True(cd.Device.IsInserted);
        Assert.True(cd.SP.IsOpen);
        Assert.Same(cd, Engine.PortDIC["/dev/ttyUSB77"]);
    }

    [Fact]
    public void Stored_record_not_yet_loaded_keeps_its_settings_and_local_port()
    {
        // The record exists before the module appears, so identification must merge into it rather
        // than replace it.
        DbHelper.SaveData(new CCVoiceDevice { IMEI = IMEI, LocalPort = 5071, SipAccount = "8001", SipPass = "secret", ServerHost = "127.0.0.1" });
        var line = Plug("/dev/ttyUSB78");
        var cd = Identify(line);

        // LocalPort comes from the stored record, not from a fresh assignment.
        Assert.Equal(5071, cd.Device.LocalPort);
        Assert.True(DbHelper.IsExistData<CCVoiceDevice>(BsonExpression.Create("_id=@0", IMEI), out var stored));
        // Saving the identified device leaves the stored SIP account and password untouched.
        Assert.Equal(("8001", "secret"), (stored.SipAccount, stored.SipPass));
    }

    [Fact]
    public void A_free_card_is_bound_stored_on_the_module_and_its_confirmation_opens_the_audio()
    {
        var line = Plug("/dev/ttyUSB79");
        var cd = Identify(line);

        // The card that /proc/asound lists (stubs/alsa/with-card.sh): card X, USB id 0d8c:0014.
        Engine.CheckDevice(true);
        var update = ModuleLine.Payload<SetupData>(line.Next(CommandType.Setup));
        Assert.Equal((SetupType.Update, "DeviceConnectInfo"), (update.ST, update.Key));
        var stored = Newtonsoft.Json.JsonConvert.DeserializeObject<Setup_DeviceConnectInfo>(update.Value.ToString());
        Assert.Equal(("/dev/ttyUSB79", "0d8c:0014", "0d8c:0014"), (stored.LastComPort, stored.LastMicDevice, stored.LastAudioDevice));
        Assert.Equal(("X", "hw:CARD=X,DEV=0", "hw:X"), (cd.Device.AlsaDevice.CardName, cd.Device.AlsaDevice.AlsaDeviceName, cd.Device.AlsaDevice.AlsaMixerName));
        Assert.True(DbHelper.IsExistData<CCVoiceDevice>(BsonExpression.Create("_id=@0", IMEI), out var record));
        Assert.Equal("0d8c:0014", record.AlsaDevice?.UsbID);

        // After the Update the engine sends a Select; the module's reply carrying the stored value
        // is the confirmation that opens the audio.
        var select = line.Next(CommandType.Setup);
        Assert.Equal(SetupType.Select, ModuleLine.Payload<SetupData>(select).ST);
        line.Send(CommandType.Setup, IMEI, new SetupData { ST = SetupType.Select, Key = "DeviceConnectInfo", Value = stored });
        var open = line.Next(CommandType.DeviceControl);
        Assert.Equal((DeviceType.Audio, ControlType.Open), (ModuleLine.Payload<ControlData>(open).DT, ModuleLine.Payload<ControlData>(open).CT));
        WaitUntil(() => cd.Device.IsEnableAudio);
    }

    public void Dispose()
    {
        // Stops the engine; Global.IsStoping is reset to false below for the next test.
        new LifeService().StopAsync(default).Wait();
        if (Started)
            Thread.Sleep(3500); // the pass sees IsStoping within one round
        foreach (var line in Lines)
            line.Dispose();
        // Lines are closed first; then every static collection is emptied so the next test starts
        // from nothing.
        Engine.PortDIC.Clear();
        Engine.CallDeviceDIC.Clear();
        Engine.LastPortDIC.Clear();
        Engine.DeviceRetryCount.Clear();
        Engine.CheckingDeviceDIC.Clear();
        Engine.DeviceIsReCheck.Clear();
        Engine.SL.Clear();
        Engine.MsgInQueen.Clear();
        Engine.MsgOutQueen.Clear();
        Engine.PortPatterns = ["ttyUSB*", "ttyACM*"];
        Global.UIM = new();
        Global.IsAuthed = false;
        Global.IsStoping = false;
        // Deleted last, after the engine has stopped.
        File.Delete(DbFile);
    }
}
