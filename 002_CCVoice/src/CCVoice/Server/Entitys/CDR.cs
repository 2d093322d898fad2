using CCVoiceComm.Enums;

namespace CCVoice.Server.Entitys
{
    /// <summary>
    /// 通话记录
    /// </summary>
    public class CDR
    {
        /// <summary>
        /// 通话唯一ID
        /// </summary>
        public string CallID { get; set; }
        /// <summary>
        /// 对应硬件设备
        /// </summary>
        public string IMEI { get; set; }
        /// <summary>
        /// 使用卡号
        /// </summary>
        public string ICCID { get; set; }
        /// <summary>
        /// 呼叫方向
        /// </summary>
        public DirectionType CdrType { get; set; }
        /// <summary>
        /// 主叫值
        /// </summary>
        public string Caller { get; set; }
        /// <summary>
        /// 被叫值
        /// </summary>
        public string Callee { get; set; }
        /// <summary>
        /// 协商编码
        /// </summary>
        public string Codec { get; set; }

        /// <summary>
        /// 呼叫开始时间
        /// </summary>
        public DateTimeOffset StartTime { get; set; }
        /// <summary>
        /// 呼叫应答时间
        /// </summary>
        public DateTimeOffset? AnswerTime { get; set; }
        /// <summary>
        /// 呼叫结束时间
        /// </summary>
        public DateTimeOffset EndTime { get; set; }
        /// <summary>
        /// 振铃时长
        /// </summary>
        public int RingSec { get; set; }
        /// <summary>
        /// 应答时长
        /// </summary>
        public int AnswerSec { get; set; }
        /// <summary>
        /// 消息状态
        /// </summary>
        public string Status { get; set; }
    }
}
