namespace CCVoice.Server.Enums;

/// <summary>设置类型</summary>
public enum SetupType
{
    /// <summary>查询</summary>
    Select = 0,

    /// <summary>更新</summary>
    Update = 1,
}
