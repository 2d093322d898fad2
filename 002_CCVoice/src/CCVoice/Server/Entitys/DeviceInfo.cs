using CCVoice.Server.Enums;

namespace CCVoice.Server.Entitys
{
    /// <summary>
    /// 设备信息实体
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// 设备IMEI
        /// </summary>
        public string IMEI { get; set; }
        /// <summary>
        /// 产品SN,表面条码
        /// </summary>
        public string SN { get; set; }
        /// <summary>
        /// 开机状态
        /// </summary>
        public bool IsPowerOn { get; set; }
        /// <summary>
        /// 设备型号【USR-M100【5150-3G】；USR-M100[2027-4G】；HTIQ V8[4G-S400]；USR-OPEN-5100】
        /// </summary>
        public string Model { get; set; }
        /// <summary>
        /// 固件版本
        /// </summary>
        public string FirmwareVersion { get; set; }
        /// <summary>
        /// 核心板硬件
        /// </summary>
        public string CoreModel { get; set; }
        /// <summary>
        /// 核心板版本
        /// </summary>
        public string CoreVersion { get; set; }
        /// <summary>
        /// 当前设备使用的卡ICCID
        /// </summary>
        public string ICCID { get; set; }
        /// <summary>
        /// 当前设备使用的卡IMSI
        /// </summary>
        public string IMSI { get; set; }
        /// <summary>
        /// 软Key
        /// </summary>
        public string SoftAuthKey { get; set; }

        /// <summary>
        /// 物理设备IP地址
        /// </summary>
        public string IP { get; set; }
    }

    /// <summary>
    /// 设备开机状态信息实体
    /// </summary>
    public class DeviceStatus
    {
        /// <summary>
        /// 卡状态
        /// </summary>
        public bool IsSimOK { get; set; }
        /// <summary>
        /// VOLTE注册状态
        /// </summary>
        public bool IsVolteOK { get; set; }
        /// <summary>
        /// 网络状态
        /// </summary>
        public bool IsNetOK { get; set; }
        /// <summary>
        /// 信号强度
        /// </summary>
        public int Rssi { get; set; }
    }
}
