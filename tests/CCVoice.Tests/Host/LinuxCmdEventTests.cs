/*
 * Runs short bash commands through LinuxCmdEvent and checks two things: a command that floods
 * standard error still reaches its last step, and Stop ends a command before its later steps run.
 */
using CCVoice.Server.Tools;

namespace CCVoice.Tests.Host;

/// <summary>The command runner of the USB watch (LinuxCmdEvent) on short bash commands.</summary>
public sealed class LinuxCmdEventTests
{
    [Fact]
    public void ACommandWritingMoreThanAPipeHoldsToStandardErrorRunsToItsEnd()
    {
        var cmd = new LinuxCmdEvent();
        using var done = new ManualResetEventSlim();
        cmd.OnMessageReceived += line => { if (line == "done") done.Set(); };
        // 200000 bytes on stderr is more than a typical Linux pipe buffer holds, so "done" arrives
        // only if stderr keeps being read while the command runs.
        cmd.RunCommand("head -c 200000 /dev/zero >&2; echo done");
        Assert.True(done.Wait(10000));
        cmd.Stop();
    }

    [Fact]
    public void StopEndsTheRunningCommand()
    {
        var file = Path.Combine(Path.GetTempPath(), $"ccvoice-cmd-{Guid.NewGuid():N}");
        try
        {
            var cmd = new LinuxCmdEvent();
            using var started = new ManualResetEventSlim();
            cmd.OnMessageReceived += line => { if (line == "started") started.Set(); };
            cmd.RunCommand($"echo started; sleep 1; touch {file}");
            Assert.True(started.Wait(10000));
            cmd.Stop();
            // This wait outlasts the one-second sleep, so a command that survived Stop would have
            // created the file by now.
            Thread.Sleep(2000);
            Assert.False(File.Exists(file));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
