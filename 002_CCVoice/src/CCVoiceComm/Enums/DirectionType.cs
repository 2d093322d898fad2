namespace CCVoiceComm.Enums;

/// <summary>Call direction: Incoming comes from SIP to the module, Outgoing from the module to SIP.</summary>
public enum DirectionType
{
    Incoming = 0,
    Outgoing = 1,
}
