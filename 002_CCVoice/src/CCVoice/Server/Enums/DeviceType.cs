namespace CCVoice.Server.Enums;

/// <summary>
/// 设备类型
/// </summary>
public enum DeviceType
{
    /// <summary>整机</summary>
    Device = 0,

    /// <summary>Sim1</summary>
    SIM0 = 1,

    /// <summary>Sim2</summary>
    SIM1 = 2,

    /// <summary>声卡</summary>
    Audio = 3,

    /// <summary>USB</summary>
    USB = 4,

    /// <summary>LED</summary>
    LED = 5
}
