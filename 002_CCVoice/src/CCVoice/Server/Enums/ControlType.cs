namespace CCVoice.Server.Enums;

/// <summary>控制类型</summary>
public enum ControlType
{
    /// <summary>关机</summary>
    Close = 0,

    /// <summary>开机</summary>
    Open = 1,

    /// <summary>重启</summary>
    Restart = 2,
}
