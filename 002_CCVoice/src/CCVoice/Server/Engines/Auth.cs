/*
 * Gathers machine identifiers, registers them with an authorization server and sets
 * Global.IsAuthed from the server's encrypted reply checked against a local license file.
 * CheckAuth first builds Global.RSO and Global.AuthKey, waits for the server, then does one
 * blocking check. It then starts a background loop that repeats the check and stops the service
 * once too many failures pile up. GetLicense and SetLicense read and write the license text that
 * both checks compare against.
 */
using CCVoice.Server.Tools;
using CommTools;
using CCVoiceComm.Entitys;
using CCVoice.Server.Entitys;
using System.Text;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;
using NewLife;
using NewLife.Http;
using Alsa.Net;

namespace CCVoice.Server.Engines;

public static class Auth
{
    public static void CheckAuth()
    {
        //防止客户篡改文件恶意使用
        try
        {
            // Blocks on the async registration so that every later field is filled before anything
            // is sent.
            NewLife.MachineInfo MInfo = NewLife.MachineInfo.RegisterAsync().Result;
            RealSystemOption SystemOption = new RealSystemOption
            {
                SystemType = MInfo.OSName + "-" + MInfo.OSVersion,
                SoftName = Global.ProgramName
            };
            SystemOption.Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            SystemOption.IP = NetHelper.MyIP().ToString();
            SystemOption.CpuID = MInfo.Processor;
            SystemOption.UUID = MInfo.UUID;
            SystemOption.Guid = MInfo.Guid;
            // Sorting the split disk IDs gives the same string whatever order they are reported
            // in, e.g. "b,a," becomes "a,b", so the derived key stays stable.
            SystemOption.DiskID = string.Join(",", (MInfo.DiskID ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).OrderBy(J => J));
            SystemOption.Time = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset).ToString("yyyy-MM-dd HH:mm:ss");
            Global.RSO = SystemOption;
            // The key hashes the soft name run directly into the CPU id, followed by the
            // pipe-joined UUID, Guid and disk IDs, so it changes whenever any of these identifiers
            // changes.
            Global.AuthKey = EncryptTools.GetSHA256Code($"{Global.RSO.SoftName}{Global.RSO.CpuID}|{Global.RSO.UUID}|{Global.RSO.Guid}|{Global.RSO.DiskID}", "SHA256:");
            // 等待验证服务器启动完毕
            while (true)
            {
                // Waits with no limit: each failed or unexpected probe switches AuthHost to AuthIP
                // and retries after 500 ms, and only a reply starting with "Server Started" ends
                // the wait.
                try
                {
                    string ret = HttpHelper.GetString(Global.HC, $"{Global.AuthHost}RealKey");
                    if (ret.StartsWith("Server Started"))
                        break;
                    Global.AuthHost = Global.AuthIP;
                }
                catch (System.Exception)
                {
                    Global.AuthHost = Global.AuthIP;
                }
                Thread.Sleep(500);
            }
            // From here on, AuthHost may be AuthIP if the probe loop switched it.
            HttpResponseMessage ResponseMessage = Global.HC.PostAsync($"{Global.AuthHost}RealKey", new StringContent(JsonConvert.SerializeObject(Global.RSO), Encoding.UTF8)).Result;
            if (ResponseMessage.StatusCode == HttpStatusCode.OK)
            {
                string response = ResponseMessage.Content.ReadAsStringAsync().Result;
                ApiResult JsApiResult = JsonConvert.DeserializeObject<ApiResult>(response);
                // A nonzero code returns before the background loop starts, so no re-check ever
                // runs in that case.
                if (JsApiResult.Code != 0)
                {
                    Global.Logger.Error($"Auth 软件认证失败 {JsApiResult.Message}");
                    Global.IsAuthed = false;
                    return;
                }
                // The payload is decrypted with the machine's UUID and Guid as inputs, so a reply
                // only decodes on the machine that sent those IDs.
                string dec = EncryptTools.AESDecrypt(JsApiResult.Data.ToString(), Global.RSO.UUID, Global.RSO.Guid, 32);
                Global.AI = JsonConvert.DeserializeObject<AuthInfo>(dec);
                //多级认证
                string ll = GetLicense();
                // Access is granted only when AL has at least 256 characters and equals the
                // trimmed license file. A missing file makes GetLicense return null, which never
                // matches.
                if (Global.AI.AL.Length < 256 || ll != Global.AI.AL)
                {
                    Global.Logger.Error($"Auth 软件认证失败");
                    Global.IsAuthed = false;
                }
                else
                {
                    Global.IsAuthed = true;
                }
            }
            else
            {
                // Unlike a nonzero code, a non-OK status does not return, so the background loop
                // still starts.
                Global.IsAuthed = false;
                Global.Logger.Error($"Auth 软件认证失败 {ResponseMessage.StatusCode}");
            }

        }
        catch (System.Exception e)
        {
            // Any exception in the first check stops the unit with systemctl after a 5 s pause and
            // then exits with -99. This includes a null or undecodable reply.
            Global.IsAuthed = false;
            Global.Logger.Error($"Auth 软件认证失败 {e.Message}");
            Thread.Sleep(5000);
            AlsaDeviceHelper.RunCommandNoResult("systemctl stop ccvoice.service");
            Environment.Exit(-99);
        }
        // No branch resets FailCount, so failures add up over the whole life of the process. The
        // 61st failure ends the program.
        int FailCount = 0;
        int MaxCount = 60;

        // LongRunning keeps this endless, sleep-heavy loop off the shared pool threads.
        Task.Factory.StartNew(() =>
        {
            while (true)
            {
                try
                {
                    HttpResponseMessage ResponseMessage = Global.HC.PostAsync($"{Global.AuthHost}RealKey", new StringContent(JsonConvert.SerializeObject(Global.RSO), Encoding.UTF8)).Result;
                    if (ResponseMessage.StatusCode == HttpStatusCode.OK)
                    {
                        string response = ResponseMessage.Content.ReadAsStringAsync().Result;
                        ApiResult JsApiResult = JsonConvert.DeserializeObject<ApiResult>(response);
                        if (JsApiResult.Code != 0)
                        {
                            // Server-side refusals count toward the limit but leave IsAuthed
                            // unchanged until the limit is passed.
                            FailCount++;
                            if (FailCount > MaxCount)
                            {
                                Global.IsAuthed = false;
                                Global.Logger.Error($"Auth 软件认证失败 {JsApiResult.Message}");
                                Thread.Sleep(5000);
                                AlsaDeviceHelper.RunCommandNoResult("systemctl stop ccvoice.service");
                                Environment.Exit(-99);
                            };
                        }
                        else
                        {
                            string dec = EncryptTools.AESDecrypt(JsApiResult.Data.ToString(), Global.RSO.UUID, Global.RSO.Guid, 32);
                            Global.AI = JsonConvert.DeserializeObject<AuthInfo>(dec);
                            //多级认证
                            string ll = GetLicense();
                            // Re-reading the license each round lets a license written by
                            // SetLicense take effect without a restart.
                            if (Global.AI.AL.Length < 256 || ll != Global.AI.AL)
                            {
                                Global.Logger.Error($"Auth 软件认证失败");
                                Global.IsAuthed = false;
                            }
                            else
                            {
                                Global.IsAuthed = true;
                            }
                        }
                    }
                    else
                    {
                        FailCount++;
                        if (FailCount > MaxCount)
                        {
                            Global.IsAuthed = false;
                            Global.Logger.Error($"Auth 软件认证失败 {ResponseMessage.StatusCode}");
                            Thread.Sleep(5000);
                            AlsaDeviceHelper.RunCommandNoResult("systemctl stop ccvoice.service");
                            Environment.Exit(-99);
                        };
                    }
                    // After any answered request the loop waits 180 s here plus 120 s below, so
                    // 300 s per round. An exception skips this wait, so that round waits only 120
                    // s.
                    Thread.Sleep(180000);
                }
                catch (System.Exception e)
                {
                    Global.Logger.Error($"Auth 软件认证失败 [{FailCount}]{e.Message}");
                    FailCount++;
                    if (FailCount > MaxCount)
                    {
                        Global.IsAuthed = false;
                        Global.Logger.Error($"Auth 软件认证失败 Max");
                        Thread.Sleep(5000);
                        AlsaDeviceHelper.RunCommandNoResult("systemctl stop ccvoice.service");
                        Environment.Exit(-99);
                    }

                }
                Thread.Sleep(120000);
            }
        }, TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// Makes sure the License folder exists, then returns the trimmed text of license.dat. It
    /// returns null when the file is absent or on any I/O error.
    /// </summary>
    public static string GetLicense()
    {
        try
        {

            string licensePath = System.IO.Path.Combine(Global.LoadConfPath, "License");
            if (!System.IO.Directory.Exists(licensePath))
            {
                System.IO.Directory.CreateDirectory(licensePath);
            }

            string licenseFile = System.IO.Path.Combine(licensePath, "license.dat");
            if (System.IO.File.Exists(licenseFile))
            {
                return System.IO.File.ReadAllText(licenseFile).Trim();
            }
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the trimmed license so it matches the trimmed text GetLicense returns. Errors,
    /// including a null argument, are swallowed, so a failed write shows up only as a later
    /// mismatch.
    /// </summary>
    public static void SetLicense(string License)
    {
        try
        {

            string licensePath = System.IO.Path.Combine(Global.LoadConfPath, "License");
            if (!System.IO.Directory.Exists(licensePath))
            {
                System.IO.Directory.CreateDirectory(licensePath);
            }

            string licenseFile = System.IO.Path.Combine(licensePath, "license.dat");
            System.IO.File.WriteAllText(licenseFile, License.Trim());
        }
        catch (Exception)
        {
        }
    }
}
