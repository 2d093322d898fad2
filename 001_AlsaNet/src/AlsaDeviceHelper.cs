/*
 * Finds sound cards on Linux by running a shell command that reads the kernel's card list. Each
 * card line becomes an info object, keyed by card name, that holds its ALSA device name, its mixer
 * name and a USB id read from the card's usbid file. The online check later reads that file again
 * and compares it with the stored id. Shell commands run in bash on a thread-pool task and return
 * a success flag with stdout, or the exception message instead. A separate helper copies 16-bit
 * mono samples into interleaved stereo.
 */
using Alsa.Net.Entitys;
using NewLife.Log;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Alsa.Net
{
    public class AlsaDeviceHelper
    {
        /// <summary>
        /// Shared static logger used for every "card not found" message.
        /// </summary>
        static ILog log = XTrace.Log;
        /// <summary>
        /// 获取声卡列表
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, AlsaDeviceInfo> GetDeviceList()
        {
            Dictionary<string, AlsaDeviceInfo> ADIs = new Dictionary<string, AlsaDeviceInfo>();
            // 获得声卡列表
            string cmd = "cat /proc/asound/cards";
            // Result blocks the caller until the bash task ends, which takes up to the 5-second
            // wait plus the output read.
            var result = RunCommand(cmd).Result;
            // Item1 is false on non-Linux systems or when starting the process threw; an empty
            // dictionary is then returned.
            if (result.Item1)
            {
                string val = result.Item2.Trim();
                if (val.Length > 0)
                {
                    string[] vals = val.Split(System.Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string s in vals)
                    {
                        // A card's line reads " 1 [X              ]: USB-Audio - ...": the card name is
                        // the id between '[' and ']', trimmed. The indented long-name line under it,
                        // and "--- no soundcards ---", are skipped.
                        var m = Regex.Match(s, @"^\s*\d+\s*\[([^\]]*)\]");
                        if (!m.Success)
                            continue;
                        AlsaDeviceInfo ADI = new AlsaDeviceInfo();//声卡对象
                        ADI.CardName = m.Groups[1].Value.Trim();
                        // For a card id "X" this gives "hw:CARD=X,DEV=0", meaning PCM device 0 of
                        // that card, and the mixer name "hw:X".
                        ADI.AlsaDeviceName = "hw:CARD=" + ADI.CardName + ",DEV=0";
                        ADI.AlsaMixerName = "hw:" + ADI.CardName;
                        var path = "/proc/asound/" + ADI.CardName + "/usbid";
                        // Cards without a usbid file are only logged and never enter the
                        // dictionary, so the result holds only cards that have a USB id.
                        if (File.Exists(path))
                        {
                            // Keeps the first line's text up to its first comma, then the last
                            // space-separated token, so "abcd:1234" yields itself.
                            string[] usbids = File.ReadAllLines(path);
                            // The kernel writes one line, "vvvv:pppp".
                            ADI.UsbID = usbids[0].Split(',', StringSplitOptions.RemoveEmptyEntries)[0].Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
                            // Dictionary.Add throws ArgumentException if two lines yield the same
                            // card name.
                            ADIs.Add(ADI.CardName, ADI);
                        }
                        else
                        {
                            log.Info("未在预期路径发现声卡: " + ADI.CardName + " 的 usbid 文件");
                        }
                    }
                }
                else
                {
                    log.Info("未找到声卡");
                }
            }
            else
            {
                log.Info(" 未找到声卡");
            }
            return ADIs;
        }
        /// <summary>
        /// 检查声卡的在线状态
        /// </summary>
        /// <param name="ADI"></param>
        /// <returns></returns>
        public static bool AudioCardIsOnline(AlsaDeviceInfo ADI)
        {
            // A missing card directory or a missing usbid file both count as offline.
            var dirpath = Path.Combine("/proc/asound/", ADI.CardName);
            if (!Directory.Exists(dirpath))
                return false;
            var path = "/proc/asound/" + ADI.CardName + "/usbid";
            if (!File.Exists(path))
                return false;
            // Uses the same extraction as GetDeviceList so that the two strings can compare equal.
            string[] usbids = File.ReadAllLines(path);
            // 比对 usbid，确认是否为指定声卡，防止热插拔后声卡序号发生变化导致声卡无法被找到
            return (usbids[0].Split(',', StringSplitOptions.RemoveEmptyEntries)[0].Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() == ADI.UsbID);
        }

        /// <summary>
        /// 单声道转为双声道数组
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] OneChannelTo2Channel(byte[] data)
        {
            // Each 2-byte sample is written twice, as left and then right. For example, [a,b,c,d]
            // becomes [a,b,a,b,c,d,a,b]? No: it becomes [a,b,a,b,c,d,c,d]. An odd final byte is
            // not copied, so 5 input bytes give 10 output bytes whose last 2 stay zero.
            var results = new byte[data.Length * 2];
            for (var i = 0; i < data.Length / 2; i++)
            {
                results[i * 4] = data[i * 2];
                results[i * 4 + 1] = data[i * 2 + 1];
                results[i * 4 + 2] = data[i * 2];
                results[i * 4 + 3] = data[i * 2 + 1];
            }
            return results;
        }

        public static Task<(bool, string)> RunCommand(string Command)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        // Escapes double quotes so the command survives being wrapped in -c "…";
                        // for example, echo "a" becomes echo \"a\".
                        var cmd = Command.Replace("\"", "\\\"");
                        string result = "";
                        using (var process = new Process())
                        {
                            process.StartInfo.FileName = "/bin/bash";
                            process.StartInfo.Arguments = $"-c \"{cmd}\"";
                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.RedirectStandardOutput = true;
                            process.StartInfo.RedirectStandardError = true;
                            process.StartInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;
                            process.Start();
                            // Waits up to 5000 ms, then reads stdout to its end. Stderr is
                            // redirected but never read.
                            process.WaitForExit(5000);
                            result = process.StandardOutput.ReadToEnd();
                        }
                        return (true, result);
                    }
                    return (false, "非Linux系统");
                }
                catch (Exception ex)
                {
                    // Exceptions are returned as (false, message) and are not thrown to the
                    // caller.
                    return (false, ex.Message);
                }
            });
        }
        /// <summary>
        /// Starts the process the same way but does not redirect its output.
        /// </summary>
        public static Task<bool> RunCommandNoResult(string Command)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        var cmd = Command.Replace("\"", "\\\"");
                        using (var process = new Process())
                        {
                            process.StartInfo.FileName = "/bin/bash";
                            process.StartInfo.Arguments = $"-c \"{cmd}\"";
                            process.StartInfo.UseShellExecute = false;
                            process.Start();
                            process.WaitForExit(5000);
                        }
                    }
                    // True only means nothing threw; the exit code is not checked, and non-Linux
                    // systems also get true without any command being run.
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }
    }


}
