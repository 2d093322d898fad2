/*
 * SetupData carries one setting change of a given type, with a key and an untyped value.
 * Setup_DeviceConnectInfo remembers the last serial port, microphone and speaker chosen.
 */
using CCVoice.Server.Enums;

using NewLife.Serialization;

namespace CCVoice.Server.Entitys
{
    public class SetupData
    {
        public SetupType ST { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// Typed as object, so the reader has to convert it according to ST.
        /// </summary>
        public object Value { get; set; }
    }

    public class Setup_DeviceConnectInfo
    {
        /// <summary>
        /// 最后一次使用的端口
        /// </summary>
        public string LastComPort { get; set; }
        /// <summary>
        /// 最后一次选中Mic设备
        /// </summary>
        public string LastMicDevice { get; set; }
        /// <summary>
        /// 最后一次选中扬声器设备
        /// </summary>
        public string LastAudioDevice { get; set; }
    }
}
