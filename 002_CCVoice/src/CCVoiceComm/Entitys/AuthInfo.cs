namespace CCVoiceComm.Entitys;

/// <summary>
/// The licence server's answer: AL is the licence text compared with the local file, SC the host's serial shown in the footer.
/// </summary>
public class AuthInfo
{
    public string AL { get; set; }
    public string SC { get; set; }
}
