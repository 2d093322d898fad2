namespace CCVoice.Server.SIP;

/// <summary>SIP呼叫状态</summary>
public enum SipCallStatus
{
    /// <summary>
    /// Members carry no explicit values, so inserting or reordering any shifts every later numeric
    /// code.
    /// </summary>
    NULL,

    /// <summary>呼出中</summary>
    CALLING,

    /// <summary>来电</summary>
    INCOMING,

    /// <summary>EARLY</summary>
    EARLY,

    /// <summary>CONNECTING</summary>
    CONNECTING,

    /// <summary>CONFIRMED</summary>
    CONFIRMED,

    /// <summary>DISCONNECTED</summary>
    DISCONNECTED,

    /// <summary>NOTIFY</summary>
    NOTIFY,

    /// <summary>DTMF</summary>
    DTMF,
}
