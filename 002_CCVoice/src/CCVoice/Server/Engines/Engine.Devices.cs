using CCVoice.Server.Entitys;

namespace CCVoice.Server.Engines
{
    /// <summary>
    /// Start-up, the periodic pass and the serial lines of the modules.
    /// </summary>
    public static partial class Engine
    {
        public static void Init() => throw new NotImplementedException();

        public static void Start() => throw new NotImplementedException();

        public static void CheckDevice(bool IsRecheck) => throw new NotImplementedException();

        public static void DeleteDevice(CallDevice CD) => throw new NotImplementedException();

        public static int GetPort(string IMEI) => throw new NotImplementedException();
    }

    /// <summary>
    /// Stops the engine with the web host.
    /// </summary>
    public class LifeService : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    }
}
