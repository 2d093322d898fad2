using System.IO.Compression;
using System.Reflection;
using Alsa.Net;
using CCVoice.Server.Entitys;
using CCVoice.Server.Tools;
using CCVoiceComm.Entitys;
using NewLife.Threading;
using Newtonsoft.Json;

namespace CCVoice.Server.Engines
{
    /// <summary>
    /// Scheduled tasks, host commands and upgrade.
    /// </summary>
    public static partial class Engine
    {
        /// <summary>
        /// (Re)creates the four scheduled reboot / power-off timers from the settings. A switched-on
        /// entry with bad cron text throws, and its running timer stays as it was.
        /// </summary>
        public static void InitCronTask()
        {
            var sc = Global.UIM.SC;
            Global.AutoReboot1Timer = CronTask(Global.AutoReboot1Timer, sc.IsAutoReboot1, sc.AutoRebootCron1, Reboot);
            Global.AutoReboot2Timer = CronTask(Global.AutoReboot2Timer, sc.IsAutoReboot2, sc.AutoRebootCron2, Reboot);
            Global.AutoPoweroffTimer = CronTask(Global.AutoPoweroffTimer, sc.IsAutoPoweroff, sc.AutoPoweroffCron, Poweroff);
            Global.AutoPoweroff2Timer = CronTask(Global.AutoPoweroff2Timer, sc.IsAutoPoweroff2, sc.AutoPoweroffCron2, Poweroff);
        }

        static TimerX CronTask(TimerX Old, bool IsOn, string Cron, Func<Task> Command)
        {
            TimerX New = null;
            // An entry without cron text is no entry.
            if (IsOn && !string.IsNullOrWhiteSpace(Cron))
            {
                // As the header buttons do: the modules restart first, then the host.
                New = new TimerX(async o =>
                {
                    Device_RebootDevice(CallDeviceDIC.Select(J => J.Value.Device).ToList());
                    await Task.Delay(1000);
                    await Command();
                }, null, Cron);
            }
            Old?.Dispose();
            return New;
        }

        /// <summary>
        /// Sends the restart command to each listed device whose module is on an open line.
        /// </summary>
        public static void Device_RebootDevice(List<CCVoiceDevice> Devices)
        {
            foreach (var dev in Devices)
            {
                try
                {
                    if (dev?.IMEI != null && CallDeviceDIC.TryGetValue(dev.IMEI, out var cd) && cd.SP?.IsOpen == true)
                        SendRestartDevice(cd.SP);
                }
                catch (Exception ex)
                {
                    Global.Logger.Error($"Device {dev?.IMEI} 重启设备失败 " + ex.Message);
                }
            }
        }

        public static Task RestartSoft() => HostCommand("systemctl restart ccvoice.service");

        public static Task Reboot() => HostCommand("reboot");

        public static Task Poweroff() => HostCommand("poweroff");

        static Task HostCommand(string Command)
        {
            Global.Logger.Info("Host " + Command);
            return AlsaDeviceHelper.RunCommandNoResult(Command);
        }

        /// <summary>
        /// Asks the update server for the newest version now and then every hour, in the
        /// background. A version above the running one is announced (IsNewVersion,
        /// OnHasNewVersion) and, with IsAutoUpdate, installed once the program has loaded and no
        /// call is up.
        /// </summary>
        public static void CheckUpdate()
        {
            Task.Run(async () =>
            {
                while (!Global.IsStoping)
                {
                    try
                    {
                        var current = Assembly.GetExecutingAssembly().GetName().Version;
                        var info = JsonConvert.DeserializeObject<AppUpgradeInfo>(await Global.HC.GetStringAsync($"{Global.AuthHost}Upgrade?version={current}"));
                        if (Version.TryParse(info?.NewVersionStr, out var v) && v > current)
                        {
                            Global.Logger.Info($"CheckUpdate 发现新版本 {info.NewVersionStr}");
                            Global.IsNewVersion = true;
                            Global.EventOnHasNewVersion(info);
                            // The settings (IsAutoUpdate) are loaded by Init, after this first check has begun.
                            while (Global.IsLoading)
                                await Task.Delay(1000);
                            if (Global.UIM.SC.IsAutoUpdate)
                            {
                                while (CallDeviceDIC.Values.Any(J => J.Cdr != null))
                                    await Task.Delay(5000);
                                await Upgrade();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Global.Logger.Error("CheckUpdate 检查更新失败 " + ex.Message);
                    }
                    await Task.Delay(TimeSpan.FromHours(1));
                }
            });
        }

        /// <summary>
        /// Fetches the package of Global.NewVersionInfo (Url, relative to AuthHost or absolute),
        /// checks its size, unpacks the zip over the program's folder and restarts the service.
        /// A failure is logged and leaves the program as it is.
        /// </summary>
        public static async Task Upgrade()
        {
            var info = Global.NewVersionInfo;
            if (info == null)
                return;
            try
            {
                var bytes = await Global.HC.GetByteArrayAsync(new Uri(new Uri(Global.AuthHost), info.Url));
                if (bytes.Length != info.FileSize)
                {
                    Global.Logger.Error($"Upgrade 升级包大小不符 {bytes.Length}/{info.FileSize}");
                    return;
                }
                var dir = AppContext.BaseDirectory;
                using var zip = new ZipArchive(new MemoryStream(bytes));
                foreach (var entry in zip.Entries)
                {
                    var target = Path.GetFullPath(Path.Combine(dir, entry.FullName));
                    if (!target.StartsWith(dir) || entry.Name == "")
                        continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Unpacked beside and renamed over: the running program's files are replaced,
                    // never rewritten in place under the process that has them mapped.
                    entry.ExtractToFile(target + ".upgrade", true);
                    File.Move(target + ".upgrade", target, true);
                }
                Global.Logger.Info($"Upgrade 已升级至 {info.NewVersionStr}，重启服务");
                await RestartSoft();
            }
            catch (Exception ex)
            {
                Global.Logger.Error("Upgrade 升级失败 " + ex.Message);
            }
        }
    }
}
