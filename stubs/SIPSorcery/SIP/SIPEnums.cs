// Stand-in for SIPSorcery's SIP enumerations (methods, status codes, transport protocols).
namespace SIPSorcery.SIP
{
    public enum SIPMethodsEnum { UNKNOWN, REGISTER, INVITE, ACK, BYE, CANCEL, OPTIONS, INFO, NOTIFY, MESSAGE, UPDATE, PRACK, SUBSCRIBE, REFER }

    /// <summary>
    /// Only udp and tcp exist here, while SIPSorcery's protocol enum also has tls, ws and wss.
    /// </summary>
    public enum SIPProtocolsEnum { udp, tcp }

    /// <summary>
    /// This is a small subset of SIPSorcery's status codes; any other code still casts in, but it
    /// has no name here.
    /// </summary>
    public enum SIPResponseStatusCodesEnum
    {
        Trying = 100,
        Ringing = 180,
        SessionProgress = 183,
        Ok = 200,
        Unauthorised = 401,
        NotFound = 404,
        MethodNotAllowed = 405,
        ProxyAuthenticationRequired = 407,
        TemporarilyUnavailable = 480,
        CallLegTransactionDoesNotExist = 481,
        BusyHere = 486,
        RequestTerminated = 487,
        NotAcceptableHere = 488,
        Decline = 603,
    }

    public static class SIPConstants
    {
        public const string SIP_VERSION = "SIP/2.0";
        public const string BRANCH_MAGIC = "z9hG4bK";
        public const string USER_AGENT = "CCVoice";
        public const int T1 = 500;
        public const int T2 = 4000;

        public static string NewBranch() => BRANCH_MAGIC + Guid.NewGuid().ToString("N").Substring(0, 16);
        public static string NewTag() => Guid.NewGuid().ToString("N").Substring(0, 10);
        public static string NewCallId() => Guid.NewGuid().ToString("N");

        public static string Reason(int code) => code switch
        {
            100 => "Trying", 180 => "Ringing", 183 => "Session Progress", 200 => "OK", 401 => "Unauthorized",
            404 => "Not Found", 405 => "Method Not Allowed", 407 => "Proxy Authentication Required",
            480 => "Temporarily Unavailable", 481 => "Call/Transaction Does Not Exist", 486 => "Busy Here",
            487 => "Request Terminated", 488 => "Not Acceptable Here", 603 => "Decline", _ => "Unknown",
        };
    }
}
