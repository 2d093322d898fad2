using System.Diagnostics;
using System.IO.Compression;
using System.IO.Ports;
using System.Net;
using CCVoice.Server.Engines;
using CCVoice.Server.Entitys;
using CCVoice.Server.Enums;
using CCVoice.Server.Tools;
using CCVoice.Tests.Support;
using CCVoiceComm.Entitys;
using Newtonsoft.Json;

namespace CCVoice.Tests.Host;

using Engine = CCVoice.Server.Engines.Engine;

/// <summary>
/// Host operations with fake reboot, poweroff and systemctl first on PATH: each fake writes its
/// command line to a file. A module on /dev/ttyUSB80 receives the restart commands.
/// </summary>
public sealed class HostTests : IDisposable
{
    /// <summary>
    /// The registered module's IMEI; the other IMEI used below belongs to no line.
    /// </summary>
    const string IMEI = "860000000000080";
    readonly string dir = Directory.CreateTempSubdirectory("ccvoice-host-").FullName;
    /// <summary>
    /// Saved here so Dispose can restore PATH and AuthHost after each test.
    /// </summary>
    readonly string oldPath = Environment.GetEnvironmentVariable("PATH");
    readonly string oldAuthHost = Global.AuthHost;
    readonly string commands;
    /// <summary>
    /// ModuleLine is the module's end of /dev/ttyUSB80 and sp the server's end, opened in the
    /// constructor.
    /// </summary>
    readonly ModuleLine module = new("/dev/ttyUSB80");
    readonly SerialPort sp = new("/dev/ttyUSB80");

    public HostTests()
    {
        commands = Path.Combine(dir, "commands.log");
        foreach (var name in new[] { "reboot", "poweroff", "systemctl" })
        {
            var script = Path.Combine(dir, name);
            // Each fake appends its name and arguments as one line; for example, "systemctl
            // restart ccvoice.service" writes exactly that text.
            File.WriteAllText(script, $"#!/bin/sh\necho {name} \"$@\" >> {commands}\n");
            // Owner read, write and execute, so the shell can run the script.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // Prepended so the fakes are found before the system directories.
        Environment.SetEnvironmentVariable("PATH", dir + ":" + oldPath);
        // Never the real ones: every command must resolve to a fake before anything runs.
        foreach (var name in new[] { "reboot", "poweroff", "systemctl" })
        {
            // "command -v" prints the path bash would run; the Assert stops the test before any
            // real command could be reached.
            var which = Process.Start(new ProcessStartInfo("/bin/bash", $"-c \"command -v {name}\"") { RedirectStandardOutput = true });
            which.WaitForExit();
            Assert.Equal(Path.Combine(dir, name), which.StandardOutput.ReadToEnd().Trim());
        }
        Global.USBKey = "host-test-usb-key";
        Global.UIM = new UIModels();
        Global.IsLoading = false;
        sp.Open();
        // Registered by hand instead of through identification; both dictionaries hold the same
        // instance and port name.
        var cd = new CallDevice() { Port = sp.PortName, SP = sp, Device = new CCVoiceDevice() { IMEI = IMEI, Port = sp.PortName } };
        Engine.PortDIC[sp.PortName] = cd;
        Engine.CallDeviceDIC[IMEI] = cd;
    }

    public void Dispose()
    {
        // Timers made by InitCronTask are disposed so no cron fires into later tests, then nulled
        // so Assert.Null checks start clean.
        foreach (var t in new[] { Global.AutoReboot1Timer, Global.AutoReboot2Timer, Global.AutoPoweroffTimer, Global.AutoPoweroff2Timer })
            t?.Dispose();
        Global.AutoReboot1Timer = Global.AutoReboot2Timer = Global.AutoPoweroffTimer = Global.AutoPoweroff2Timer = null;
        Engine.PortDIC.Clear();
        Engine.CallDeviceDIC.Clear();
        Global.UIM = new UIModels();
        Global.AuthHost = oldAuthHost;
        Global.IsNewVersion = false;
        Global.NewVersionInfo = null;
        Global.IsLoading = true;
        Environment.SetEnvironmentVariable("PATH", oldPath);
        sp.Dispose();
        module.Dispose();
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Polls every 50 ms until the log has at least count lines; on timeout it returns whatever
    /// exists, possibly nothing, so the caller's Assert shows what ran.
    /// </summary>
    string[] Commands(int count, int timeoutMs = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            var lines = File.Exists(commands) ? File.ReadAllLines(commands) : [];
            if (lines.Length >= count) return lines;
            Thread.Sleep(50);
        }
        return File.Exists(commands) ? File.ReadAllLines(commands) : [];
    }

    void AssertRestartSent()
    {
        var frame = module.Next(CommandType.DeviceControl);
        Assert.NotNull(frame);
        var control = ModuleLine.Payload<ControlData>(frame);
        Assert.Equal(DeviceType.Device, control.DT);
        Assert.Equal(ControlType.Restart, control.CT);
    }

    [Fact]
    public async Task Host_commands_run_after_the_modules_on_a_line_were_told_to_restart()
    {
        // A device that is on no line is skipped.
        Engine.Device_RebootDevice([Engine.CallDeviceDIC[IMEI].Device, new CCVoiceDevice() { IMEI = "860000000000089" }, null]);
        AssertRestartSent();
        // The lineless device and the null entry produce no frame; 300 ms of silence confirms it.
        Assert.Null(module.Next(300));

        await Engine.RestartSoft();
        await Engine.Reboot();
        await Engine.Poweroff();
        // The log's order matches the order of the awaited calls.
        Assert.Equal(["systemctl restart ccvoice.service", "reboot", "poweroff"], Commands(3));
    }

    [Fact]
    public void A_cron_entry_restarts_the_modules_then_runs_its_command()
    {
        // Disabled so no Reboot1 timer is created, which the last Assert checks.
        Global.UIM.SC.IsAutoReboot1 = false;
        Global.UIM.SC.IsAutoPoweroff2 = true;
        // A six-field expression with seconds that matches every second.
        Global.UIM.SC.AutoPoweroffCron2 = "* * * * * *";
        Engine.InitCronTask();

        AssertRestartSent();
        // The host command follows one second later.
        Assert.False(File.Exists(commands));
        Assert.Equal("poweroff", Commands(1).First());
        Assert.Null(Global.AutoReboot1Timer);
    }

    [Fact]
    public void An_invalid_cron_throws_and_leaves_the_running_timer()
    {
        Global.UIM.SC.IsAutoPoweroff = true;
        // A valid expression (midnight on 1 January), so a timer is created that will not fire
        // during the test.
        Global.UIM.SC.AutoPoweroffCron = "0 0 0 1 1 *";
        Engine.InitCronTask();
        var running = Global.AutoPoweroffTimer;
        Assert.NotNull(running);

        Global.UIM.SC.AutoPoweroffCron = "every day";
        // The invalid expression throws, and the existing timer is neither replaced nor cleared.
        Assert.ThrowsAny<ArgumentException>(() => Engine.InitCronTask());
        Assert.Same(running, Global.AutoPoweroffTimer);
    }

    /// <summary>
    /// Plays the update server on 127.0.0.1: the version and the package (one file) as Upgrade asks
    /// for them.
    /// </summary>
    HttpListener UpdateServer(string version)
    {
        using var ms = new MemoryStream();
        // leaveOpen is true, and the archive is disposed before ToArray so the zip is complete
        // when read.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(zip.CreateEntry("ccvoice-upgrade-test/new.txt").Open()))
            w.Write("new version");
        var package = ms.ToArray();
        var listener = new HttpListener();
        // A fixed local port; HttpListener prefixes must end with a slash.
        listener.Prefixes.Add("http://127.0.0.1:26950/api/");
        listener.Start();
        // Pointed at the listener, so the engine's version and package requests come here.
        Global.AuthHost = "http://127.0.0.1:26950/api/";
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                try
                {
                    var ctx = await listener.GetContextAsync();
                    // /api/Upgrade returns the version JSON; every other path, including the
                    // package Url, gets the zip bytes.
                    var body = ctx.Request.Url.AbsolutePath == "/api/Upgrade"
                        ? System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new AppUpgradeInfo() { NewVersionStr = version, FileSize = package.Length, Url = "Upgrade/Package" }))
                        : package;
                    ctx.Response.OutputStream.Write(body);
                    ctx.Response.Close();
                }
                catch (Exception) { }
            }
        });
        return listener;
    }

    /// <summary>Engine.CheckUpdate, and the version it announced through Global.OnHasNewVersion.</summary>
    static async Task<AppUpgradeInfo> CheckUpdateAnnounced()
    {
        var announced = new TaskCompletionSource<AppUpgradeInfo>();
        // TrySetResult, so a second announcement does not throw.
        Action<AppUpgradeInfo> handler = info => announced.TrySetResult(info);
        Global.OnHasNewVersion += handler;
        try
        {
            Engine.CheckUpdate();
            // Fails if the 10 s delay finishes before any announcement.
            Assert.Same(announced.Task, await Task.WhenAny(announced.Task, Task.Delay(10000)));
            return announced.Task.Result;
        }
        finally
        {
            // Removed from the static event so later tests do not complete this source.
            Global.OnHasNewVersion -= handler;
        }
    }

    [Fact]
    public async Task A_newer_version_is_announced_then_unpacked_over_the_program_and_the_service_restarted()
    {
        // The package's single entry unpacks into this folder beside the test binaries; finally
        // removes it.
        var unpacked = Path.Combine(AppContext.BaseDirectory, "ccvoice-upgrade-test");
        using var server = UpdateServer("99.0.0");
        try
        {
            Assert.Equal("99.0.0", (await CheckUpdateAnnounced()).NewVersionStr);
            Assert.True(Global.IsNewVersion);

            // IsAutoUpdate (on by default) installs it at once: no call is up.
            Assert.Equal(["systemctl restart ccvoice.service"], Commands(1));
            Assert.Equal("new version", File.ReadAllText(Path.Combine(unpacked, "new.txt")));
        }
        finally
        {
            if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
        }
    }

    [Fact]
    public async Task Without_IsAutoUpdate_a_newer_version_is_only_announced()
    {
        Global.UIM.SC.IsAutoUpdate = false;
        using var server = UpdateServer("99.0.0");
        await CheckUpdateAnnounced();
        // Gives a would-be install time to show up before asserting that nothing ran.
        await Task.Delay(1500);
        Assert.False(File.Exists(commands));
        Assert.False(Directory.Exists(Path.Combine(AppContext.BaseDirectory, "ccvoice-upgrade-test")));
    }

    [Fact]
    public async Task A_package_of_the_wrong_size_is_not_installed()
    {
        var unpacked = Path.Combine(AppContext.BaseDirectory, "ccvoice-upgrade-test");
        using var server = UpdateServer("99.0.0");
        // Set directly instead of through CheckUpdate; FileSize 1 never equals the real package
        // length, so the install is refused.
        Global.NewVersionInfo = new AppUpgradeInfo() { NewVersionStr = "99.0.0", FileSize = 1, Url = "Upgrade/Package" };
        await Engine.Upgrade();
        Assert.False(Directory.Exists(unpacked));
        Assert.False(File.Exists(commands));
    }
}
