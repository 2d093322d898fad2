/*
 * Stored SMS record holding status, message type, counterpart number, text, time, device IMEI and
 * card ICCID. Id is LiteDB's ObjectId and is excluded from Newtonsoft JSON output, while the
 * read-only ID carries its string form in its place. DisplayName attributes supply the captions
 * used when the record is shown in BootstrapBlazor tables. Every property setter just assigns its
 * backing field.
 */
using System.ComponentModel;

using BootstrapBlazor.Components;

using CCVoice.Server.Enums;

using LiteDB;

using Newtonsoft.Json;

namespace CCVoice.Server.Entitys
{
    public class SMS : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called with no argument, CallerMemberName supplies the name of the calling member as
        /// propertyName.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// 短信实体
        /// </summary>
        [JsonIgnore]
        public ObjectId Id { get; set; }

        /// <summary>
        /// 序号
        /// </summary>
        public string ID => Id.ToString();

        /// <summary>
        /// Nullable, so a message can exist with no status assigned yet.
        /// </summary>
        private SmsStatus? s;
        private SmsCmd smsType;
        private string phone;
        private string msg;
        private DateTimeOffset time;
        private string imei;
        private string iCCID;

        /// <summary>
        /// 短信状态
        /// </summary>
        [DisplayName("状态")]
        public SmsStatus? S { get => s; set { s = value; } }

        /// <summary>
        /// 消息类型
        /// </summary>
        [DisplayName("消息类型")]
        public SmsCmd SmsType { get => smsType; set { smsType = value; } }
        /// <summary>
        /// 联系方
        /// </summary>
        [DisplayName("号码")]
        public string Phone { get => phone; set { phone = value; } }

        [DisplayName("消息内容")]
        public string Msg { get => msg; set { msg = value; } }

        /// <summary>
        /// 短信时间
        /// </summary>
        [DisplayName("时间")]
        public DateTimeOffset Time { get => time; set { time = value; } }

        /// <summary>
        /// 设备IMEI
        /// </summary>
        public string IMEI { get => imei; set { imei = value; } }

        /// <summary>
        /// SIM卡编码
        /// LiteDb 表名不能出现点号
        /// </summary>
        public string ICCID { get => iCCID; set { iCCID = value; } }
    }
}
