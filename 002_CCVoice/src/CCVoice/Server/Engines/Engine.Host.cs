using CCVoice.Server.Entitys;

namespace CCVoice.Server.Engines
{
    /// <summary>
    /// Scheduled tasks, host commands and upgrade.
    /// </summary>
    public static partial class Engine
    {
        public static void InitCronTask() => throw new NotImplementedException();

        public static void Device_RebootDevice(List<CCVoiceDevice> Devices) => throw new NotImplementedException();

        public static Task RestartSoft() => throw new NotImplementedException();

        public static Task Reboot() => throw new NotImplementedException();

        public static Task Poweroff() => throw new NotImplementedException();

        public static void CheckUpdate() => throw new NotImplementedException();

        public static Task Upgrade() => throw new NotImplementedException();
    }
}
