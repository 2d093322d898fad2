namespace CCVoice.Server.Enums;

/// <summary>数据包类型</summary>
public enum CommandType
{
    /// <summary>设备信息</summary>
    Info = 0,

    /// <summary>设备信息</summary>
    DeviceInfo = 1,

    /// <summary>设备状态</summary>
    DeviceStatus = 2,

    /// <summary>呼叫</summary>
    Call = 3,

    /// <summary>短信</summary>
    Sms = 4,

    /// <summary>设备控制</summary>
    DeviceControl = 5,

    /// <summary>设备设置</summary>
    Setup = 6,

    /// <summary>上电</summary>
    PowerOn = 98,

    /// <summary>重启/关机</summary>
    Reboot = 99,
}
