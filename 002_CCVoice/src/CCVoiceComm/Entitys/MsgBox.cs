namespace CCVoiceComm.Entitys;

/// <summary>
/// A received message as queued for delivery.
/// </summary>
public class MsgInBox
{
    public string IMEI { get; set; }
    public string ICCID { get; set; }
    public string Sender { get; set; }
    public string Msg { get; set; }
    public DateTimeOffset ReceiveTime { get; set; }
}

/// <summary>
/// A sent message as queued for delivery.
/// </summary>
public class MsgOutBox
{
    public string IMEI { get; set; }
    public string ICCID { get; set; }
    public string Receiver { get; set; }
    public string Msg { get; set; }
    public DateTimeOffset SendTime { get; set; }
}
