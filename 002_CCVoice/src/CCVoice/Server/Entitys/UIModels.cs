/*
 * Shared UI state: the system config, the dashboard counters, and flags for pausing all calls and
 * for a running device check. Setting IsDebug also switches NewLife's log level between Debug and
 * Info, applies it to Global.Logger and logs the new level.
 */
using NewLife.Log;

using System.Runtime.CompilerServices;

using CCVoice.Server.Tools;

namespace CCVoice.Server.Entitys
{
    public class UIModels
    {
        /// <summary>
        /// Created up front, so SC and DeviceDT are never null unless they are replaced with null.
        /// </summary>
        private SystemConfig sc = new();
        private DeviceTips deviceDT = new();
        private bool isDebug;
        private bool pauseAllCall;
        private bool isCheckingDevice = false;

        public bool IsDebug
        {
            get => isDebug;
            set
            {
                isDebug = value;
                var c = NewLife.Configuration.Config<NewLife.Setting>.Current;
                c.LogLevel = isDebug ? LogLevel.Debug : LogLevel.Info;
                Global.Logger.Level = c.LogLevel;
                Global.Logger.Info($"Debug Status:{c.LogLevel}");
            }
        }
        public bool PauseAllCall { get => pauseAllCall; set => pauseAllCall = value; }

        public bool IsCheckingDevice { get => isCheckingDevice; set => isCheckingDevice = value; }

        public SystemConfig SC { get => sc; set => sc = value; }
        public DeviceTips DeviceDT { get => deviceDT; set => deviceDT = value; }
    }
}
