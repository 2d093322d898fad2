namespace CCVoice.Server.Enums;

/// <summary>呼叫状态</summary>
public enum CallStatus
{
    /// <summary>拨打中</summary>
    Trying = 0,

    /// <summary>呼叫中</summary>
    Rinning = 1,

    /// <summary>接听</summary>
    Answer = 2,

    /// <summary>挂断</summary>
    Hangup = 3,

    /// <summary>DTMF</summary>
    DTMF = 4,

    /// <summary>呼叫失败</summary>
    Error = 480,
}
