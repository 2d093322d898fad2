/*
 * Transfer form of an SMS: command kind, an optional delivery status, an optional send result,
 * number, text and time. Unlike SMS it has no storage id, IMEI or ICCID, and each property only
 * wraps its field.
 */
using CCVoice.Server.Enums;

namespace CCVoice.Server.Entitys
{
    public class SmsData
    {
        private SmsCmd sc;
        private SmsStatusType? st;
        /// <summary>
        /// Three states: true, false, or null while no send result is set.
        /// </summary>
        private bool? s;
        private string phone;
        private string msg;
        private DateTimeOffset time;

        /// <summary>
        /// 函数类型
        /// </summary>
        public SmsCmd SC { get => sc; set { sc = value; } }
        /// <summary>
        /// 消息传达状态
        /// </summary>
        public SmsStatusType? ST { get => st; set => st = value; }
        /// <summary>
        /// 发送状态
        /// </summary>
        public bool? S { get => s; set { s = value; } }
        /// <summary>
        /// 联系方
        /// </summary>
        public string Phone { get => phone; set { phone = value; } }
        /// <summary>
        /// 消息
        /// </summary>
        public string Msg { get => msg; set { msg = value; } }

        /// <summary>
        /// 时间
        /// </summary>
        public DateTimeOffset Time { get => time; set { time = value; } }
    }
}
