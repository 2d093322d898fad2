namespace CCVoice.Server.Enums;

/// <summary>设备工作模式</summary>
public enum DeviceWorkMode
{
    /// <summary>正常模式</summary>
    正常模式 = 0,

    /// <summary>隐私号模式</summary>
    隐私号模式 = 1,
}
