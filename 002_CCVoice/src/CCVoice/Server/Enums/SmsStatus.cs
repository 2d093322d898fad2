namespace CCVoice.Server.Enums;

/// <summary>短信发送状态</summary>
public enum SmsStatus
{
    /// <summary>提交中</summary>
    提交中,

    /// <summary>提交成功</summary>
    提交成功,

    /// <summary>提交失败</summary>
    提交失败,

    /// <summary>发送成功</summary>
    发送成功,

    /// <summary>发送失败</summary>
    发送失败,
}

/// <summary>短信状态类型</summary>
public enum SmsStatusType
{
    /// <summary>提交状态</summary>
    提交状态,

    /// <summary>发送状态</summary>
    发送状态,
}
