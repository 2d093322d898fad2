/*
 * Holds process-wide static state shared across the server. This covers fixed paths and constants,
 * thread and auth settings that Program.Main fills from configuration, and licence and upgrade
 * state. It also holds the shared logger, HTTP client, login cache and power timers. Upgrade
 * notices pass through EventOnHasNewVersion, which records the info and then raises
 * OnHasNewVersion.
 */
using BootstrapBlazor.Components;
using CCVoice.Server.Entitys;
using CCVoice.Server.SIP;
using CCVoiceComm;
using CCVoiceComm.Entitys;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Http;
using NewLife;
using NewLife.Log;
using NewLife.Threading;
using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace CCVoice.Server.Tools;

public static class Global
{
    /// <summary>
    /// Absolute Linux path.
    /// </summary>
    public static readonly string LoadConfPath = "/etc/ccvoice";

    /// <summary>
    /// ConfigName is a const and so is already set here. A static field declared later would still
    /// be null, because static fields initialise in textual order.
    /// </summary>
    public static readonly string ConfigPath = Path.Combine(LoadConfPath, ConfigName);

    /// <summary>
    /// The upper-case hex MD5 of PasswordPrefix + password.
    /// </summary>
    public static readonly string AccountPath = Path.Combine(LoadConfPath, "account.db");

    /// <summary>
    /// A relative path, resolved against the process's working directory.
    /// </summary>
    public static readonly string RecordPath = "Records";
    public const string AesKey = "<AES_KEY>";
    public const string PasswordPrefix = "CCVOICE-2024";
    public const string ClaimName = "CCVOICE";
    public const string ConfigName = "Config.json";

    public static double DateTimeZoneOffset { get; set; }

    public static string ProgramName = "CCVoice.Server";
    public static string AuthKey = null;
    public static bool IsAuthed = false;
    /// <summary>
    /// True until Program.Main has started the engine.
    /// </summary>
    public static bool IsLoading = true;
    public static string USBKey = null;
    public static AuthInfo AI { get; set; }
    public static List<string> LocalIps = [];

    public static ClientWebSocket CWS { get; set; }
    public static Core MainCore = new();

    /// <summary>
    /// It starts with a no-op handler, so the raise in EventOnHasNewVersion works even with no
    /// subscribers.
    /// </summary>
    public static event Action<AppUpgradeInfo> OnHasNewVersion = new((AppUpgradeInfo a) => { });

    public static RealSystemOption RSO { get; set; }

    public static UIModels UIM { get; set; } = new();

    public static bool IsStoping = false;

    public static bool IsNewVersion { get; set; } = false;
    public static AppUpgradeInfo NewVersionInfo { get; set; }

    public static string AuthHost = "http://licensing.example:1024/api/";
    public static string AuthIP = "http://203.0.113.10:1024/api/";
    public static HttpClient HC { get; set; } = new();

    /// <summary>
    /// Bound to XTrace.Log when the type initialises; Program.Main later sets its Level.
    /// </summary>
    public static ILog Logger = XTrace.Log;

    public static bool IsWriteLogToConsole { get; set; } = false;
    public static int MinWorkerThreads { get; set; }
    public static int MinIOThreads { get; set; }
    public static int MaxWorkerThreads { get; set; }
    public static int MaxIOThreads { get; set; }

    /// <summary>
    /// A concurrent dictionary, so request threads can add and read login entries without a lock.
    /// </summary>
    public static ConcurrentDictionary<string, LoginData> LoginBuffDic = new();
    public static bool CacheLoadOK { get; set; } = false;
    public static TimerX AutoReboot1Timer;
    public static TimerX AutoReboot2Timer;
    public static TimerX AutoPoweroffTimer;
    public static TimerX AutoPoweroff2Timer;

    public static string GetRequestData(HttpRequest Request)
    {
        StreamReader reader = new(Request.Body, System.Text.Encoding.UTF8);
        // Blocks on the async read. The body stream is read to its end, so later reads of
        // Request.Body see no data unless buffering was enabled.
        return reader.ReadToEndAsync().Result;
    }

    public static void EventOnHasNewVersion(AppUpgradeInfo AUI)
    {
        // The info is stored before the event fires, so handlers that read NewVersionInfo see the
        // new value.
        NewVersionInfo = AUI;
        OnHasNewVersion(AUI);
    }
}
