using CCVoice.Server.Entitys;

namespace CCVoice.Server.Engines
{
    /// <summary>
    /// Calls between the modules and SIP, call records and message push.
    /// </summary>
    public static partial class Engine
    {
        public static Task<bool> CallNumber(string Phone, string IMEI) => throw new NotImplementedException();

        public static void HangupCall(string IMEI, string Phone) => throw new NotImplementedException();

        public static bool GetIsRinning() => throw new NotImplementedException();

        public static void ReportMsg(SMS Sms, bool IsNew) => throw new NotImplementedException();
    }
}
