/*
 * Starts the server process. It enables console logging, creates the config and record
 * directories, and forces and saves the log settings. It then copies host configuration into
 * Global and applies the thread-pool limits. Next it runs the update and licence checks, registers
 * the web services and builds the request pipeline. Finally it starts Engine and blocks in app.Run
 * until the host shuts down.
 */
using BootstrapBlazor.Components;
using CCVoice.Server.Components;
using CCVoice.Server.Engines;
using CCVoice.Server.Tools;
using CCVoiceComm;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NewLife;
using NewLife.Configuration;

namespace CCVoice.Server;

public class Program
{
    public static void Main(string[] args)
    {
        // This only writes the exception to the console; it does not stop the runtime from ending
        // the process.
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            System.Console.WriteLine($"UnhandledException:{e.ExceptionObject}");
        };

        NewLife.Log.XTrace.UseConsole();

        Directory.CreateDirectory(Global.LoadConfPath);
        Directory.CreateDirectory(Global.RecordPath);
        // These values overwrite whatever the saved settings held on every start, and Save writes
        // them back.
        var Conf = Config<Setting>.Current;
        Conf.LogLevel = NewLife.Log.LogLevel.Info;
        Conf.LogFileBackups = 100;
        Conf.Save();
        Global.Logger.Level = Conf.LogLevel;
        // The host's local offset from UTC in seconds, taken once at startup; for example, UTC+8
        // gives 28800.
        Global.DateTimeZoneOffset = DateTimeOffset.Now.Offset.TotalSeconds;

        var builder = WebApplication.CreateBuilder(args);
        Global.IsWriteLogToConsole = builder.Configuration.GetValue<bool>("IsWriteLogToConsole");
        // GetValue<int> yields 0 for a missing key, so all four thread counts must be present in
        // configuration.
        Global.MinWorkerThreads = builder.Configuration.GetValue<int>("MinWorkerThreads");
        Global.MinIOThreads = builder.Configuration.GetValue<int>("MinIOThreads");
        Global.MaxWorkerThreads = builder.Configuration.GetValue<int>("MaxWorkerThreads");
        Global.MaxIOThreads = builder.Configuration.GetValue<int>("MaxIOThreads");
        // The ?? keeps the built-in defaults in Global when a key is absent.
        Global.AuthHost = builder.Configuration.GetValue<string>("AuthHost") ?? Global.AuthHost;
        Global.AuthIP = builder.Configuration.GetValue<string>("AuthIP") ?? Global.AuthIP;
        Global.USBKey = builder.Configuration.GetValue<string>("USBKey");

        // Max is set before min because the minimum may not exceed the maximum. SetMaxThreads
        // returns false and changes nothing when a value is below the processor count, which a
        // missing key (read as 0) causes.
        if (!ThreadPool.SetMaxThreads(Global.MaxWorkerThreads, Global.MaxIOThreads))
        { Global.Logger.Error("最大线程池数初始化失败！"); }
        if (!ThreadPool.SetMinThreads(Global.MinWorkerThreads, Global.MinIOThreads))
        { Global.Logger.Error("最小线程池初始化失败！"); }

        Engine.CheckUpdate();
        Auth.CheckAuth();

        // Registering this provider makes legacy code-page encodings available to
        // Encoding.GetEncoding under .NET.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        builder.Services.AddHostedService<LifeService>();

        builder.Services.Configure<KestrelServerOptions>(builder.Configuration.GetSection("Kestrel"));
        builder.Services.AddResponseCompression();
        // Cookie authentication: a request that needs a signed-in user and has no valid cookie is
        // redirected to /Login.
        builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(CookieAuthenticationDefaults.AuthenticationScheme, Options =>
            {
                Options.Cookie.Name = "CCVoice.Server.Cookie";
                Options.LoginPath = "/Login";
            });

        // The policy name "Cros" must match the name passed to UseCors below.
        builder.Services.AddCors(option => option.AddPolicy("Cros", Policy => Policy.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader()));
        builder.Services.AddControllers(J =>
        {
        }).AddNewtonsoftJson(JO =>
        {
            // Null properties are left out of JSON, and DefaultContractResolver keeps property
            // names as declared, without camel-casing.
            JO.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
            JO.SerializerSettings.ContractResolver = new DefaultContractResolver();
        }).ConfigureApiBehaviorOptions(options => options.SuppressModelStateInvalidFilter = true);
        builder.Services.AddHttpClient();

        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        // The UI is Chinese whatever the host locale: under C.UTF-8 BootstrapBlazor would show its resource keys.
        builder.Services.AddBootstrapBlazor(op => op.DefaultCultureInfo = "zh-CN");
        builder.Services.AddHttpContextAccessor();

        var app = builder.Build();
        // Configure the HTTP request pipeline.
        if (!app.Environment.IsDevelopment())
        {
            // A fresh scope: the failed render has already set up the scope's NavigationManager, which /Error needs again.
            app.UseExceptionHandler("/Error", createScopeForErrors: true);
        }

        app.UseStaticFiles();
        app.UseCors("Cros");
        app.MapControllers();
        app.UseAuthentication();
        app.UseAntiforgery();
        app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

        // The engine is started before the host begins serving, and IsLoading turns false only
        // after Start returns.
        Engine.Init();
        Engine.Start();
        Global.IsLoading = false;

        app.Run();
    }
}
