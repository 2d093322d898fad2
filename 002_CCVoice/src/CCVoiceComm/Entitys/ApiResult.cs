namespace CCVoiceComm.Entitys;

/// <summary>
/// Reply of the maker's servers: Code 0 is success.
/// </summary>
public class ApiResult
{
    public int Code { get; set; }
    public string Message { get; set; }
    public object Data { get; set; }
}
