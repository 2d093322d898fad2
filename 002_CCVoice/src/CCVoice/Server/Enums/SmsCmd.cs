namespace CCVoice.Server.Enums;

/// <summary>短信命令</summary>
public enum SmsCmd
{
    /// <summary>发送</summary>
    发送 = 0,

    /// <summary>接收</summary>
    接收 = 1,

    /// <summary>状态</summary>
    状态 = 2,
}
