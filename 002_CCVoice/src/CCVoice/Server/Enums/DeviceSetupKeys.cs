namespace CCVoice.Server.Enums;

/// <summary>设备设置</summary>
public enum DeviceSetupKeys
{
    /// <summary>连接信息</summary>
    DeviceConnectInfo = 0,
}
