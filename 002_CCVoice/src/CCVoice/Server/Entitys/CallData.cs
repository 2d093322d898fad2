/*
 * Carries one call's status, direction, phone number and identifier as a plain settable record.
 */
using CCVoiceComm.Enums;
using CCVoice.Server.Enums;

namespace CCVoice.Server.Entitys
{
    public class CallData
    {
        public CallStatus CS { get; set; } //呼叫状态
        public DirectionType DT { get; set; }
        public string Phone { get; set; }
        public string ID { get; set; }
    }
}
