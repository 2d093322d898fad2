using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using CCVoice.Server.Entitys;
using CCVoice.Server.Enums;
using CCVoice.Server.Tools;
using Newtonsoft.Json;

namespace CCVoice.Tests.Support;

/// <summary>
/// The module's end of a serial line: socat makes a pseudo-terminal pair, one end linked as the
/// port the server opens (e.g. /dev/ttyUSB7), the other read and written here with the framed protocol.
/// </summary>
public sealed class ModuleLine : IDisposable
{
    public string PortName { get; }
    readonly Process socat;
    readonly FileStream stream;
    readonly BlockingCollection<DeviceData> received = new();
    readonly string peer;

    public ModuleLine(string portName)
    {
        PortName = portName;
        peer = $"/tmp/ccvoice-test-{Path.GetFileName(portName)}";
        socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={portName} pty,raw,echo=0,link={peer}") { RedirectStandardError = true });
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!(File.Exists(portName) && File.Exists(peer)))
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("socat did not make the pseudo-terminals");
            Thread.Sleep(50);
        }
        stream = new FileStream(peer, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, false);
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    /// <summary>Sends a frame as the module: the payload is encrypted with Global.USBKey and the IMEI.</summary>
    public void Send(CommandType cmd, string imei, object data = null)
    {
        var dd = new DeviceData { Cmd = cmd, IMEI = imei, Data = data == null ? null : CommTools.EncryptTools.AESEncrypt(JsonConvert.SerializeObject(data), Global.USBKey, imei, 16) };
        SendRaw(JsonConvert.SerializeObject(dd));
    }

    public void SendRaw(string json)
    {
        var bytes = Encoding.UTF8.GetBytes("\u0002" + json + "\u0004");
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    /// <summary>The next frame the server sent, or null after the timeout.</summary>
    public DeviceData Next(int timeoutMs = 5000)
    {
        return received.TryTake(out var dd, timeoutMs) ? dd : null;
    }

    /// <summary>The next frame with this command, skipping others, or null after the timeout.</summary>
    public DeviceData Next(CommandType cmd, int timeoutMs = 5000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            var dd = Next((int)Math.Max(1, (until - DateTime.UtcNow).TotalMilliseconds));
            if (dd?.Cmd == cmd) return dd;
        }
        return null;
    }

    /// <summary>Decrypts a frame's payload as the module would.</summary>
    public static T Payload<T>(DeviceData dd)
    {
        return JsonConvert.DeserializeObject<T>(CommTools.EncryptTools.AESDecrypt(dd.Data.ToString(), Global.USBKey, dd.IMEI, 16));
    }

    void ReadLoop()
    {
        var frame = new StringBuilder();
        var buf = new byte[4096];
        try
        {
            int n;
            while ((n = stream.Read(buf, 0, buf.Length)) > 0)
            {
                foreach (var c in Encoding.UTF8.GetString(buf, 0, n))
                {
                    if (c == '\u0002') frame.Clear();
                    else if (c == '\u0004')
                    {
                        var dd = JsonConvert.DeserializeObject<DeviceData>(frame.ToString());
                        if (dd != null) received.Add(dd);
                        frame.Clear();
                    }
                    else frame.Append(c);
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>Unplugs the module: the pseudo-terminals and their links go away.</summary>
    public void Dispose()
    {
        try { socat.Kill(); socat.WaitForExit(2000); } catch (Exception) { }
        // Killed, socat leaves its links behind, and a later pseudo-terminal may take the same number.
        File.Delete(PortName);
        File.Delete(peer);
        stream.Dispose();
        socat.Dispose();
    }
}
