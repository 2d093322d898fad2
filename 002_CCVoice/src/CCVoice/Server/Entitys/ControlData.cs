using CCVoice.Server.Enums;

namespace CCVoice.Server.Entitys
{
    /// <summary>
    /// 控制设备的消息
    /// </summary>
    public class ControlData
    {
        /// <summary>
        /// 设备类型
        /// </summary>
        public DeviceType DT { get; set; }
        /// <summary>
        /// 控制类型
        /// </summary>
        public ControlType CT { get; set; }
    }
}
