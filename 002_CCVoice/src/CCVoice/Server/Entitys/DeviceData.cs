using CCVoice.Server.Enums;

namespace CCVoice.Server.Entitys
{
    /// <summary>
    /// 发给设备的数据
    /// </summary>
    public class DeviceData
    {
        /// <summary>
        /// 指令
        /// </summary>
        public CommandType? Cmd { get; set; }
        /// <summary>
        /// 要操作的设备IMEI
        /// </summary>
        public string IMEI { get; set; }
        /// <summary>
        /// 要是清的内容
        /// </summary>
        public object Data { get; set; }
    }
}
