namespace CCVoiceComm.Entitys;

/// <summary>
/// A version offered by the update server and where its package is fetched.
/// </summary>
public class AppUpgradeInfo
{
    public string NewVersionStr { get; set; }
    public long FileSize { get; set; }
    public string Url { get; set; }
}
