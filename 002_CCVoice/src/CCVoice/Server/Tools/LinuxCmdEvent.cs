using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace CCVoice.Server.Tools;

/// <summary>
/// 该类只能执行Linux命令
/// </summary>
public class LinuxCmdEvent
{
    public event Action<string> OnMessageReceived = new((string a) => { });

    private Process p;
    private CancellationTokenSource cts = new CancellationTokenSource();

    /// <summary>
    /// Does nothing on Windows. The command runs on its own background thread, so this returns at
    /// once and the thread does not keep the process alive.
    /// </summary>
    public void RunCommand(string Command)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        { return; }
        Thread th = new(() =>
        {
            try
            {
                // Only double quotes are escaped before wrapping in bash -c "...", so $, backticks
                // and backslashes are still read by the shell.
                var cmd = Command.Replace("\"", "\\\"");
                p = new Process();
                p.StartInfo.FileName = "/bin/bash";
                p.StartInfo.Arguments = "-c \"" + cmd + "\"";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                // Standard error is redirected and drained (so a command that writes much there does
                // not block), but its lines are not passed to OnMessageReceived.
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.StandardOutputEncoding = Encoding.UTF8;
                p.OutputDataReceived += (s, e) =>
                {
                    // Blank lines are dropped, and so is the null Data sent when the stream ends.
                    if (!string.IsNullOrWhiteSpace(e.Data))
                    {
                        OnMessageReceived?.Invoke(e.Data);
                    }
                };
                p.Exited += (s, e) =>
                {
                    Global.Logger.Error($"Cmd Exited.");
                };
                // Needed, or Exited never fires.
                p.EnableRaisingEvents = true;
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                Global.Logger.Error($"Cmd Exit:{ex.Message}");
            }
        });
        th.Name = "Linux-Real-Cmd";
        th.IsBackground = true;
        th.Start();
    }

    public void Stop()
    {
        // The token is never handed to the thread or the process; the command is ended by the
        // kill below.
        cts.Cancel();
        if (p != null)
        {
            // Kill ends the bash process and what it started; Close then frees the handle.
            p.Kill(true);
            p.Close();
        }
    }
}
