/*
 * Links a SIM card to its phone number, enterprise, user, binding number and note, for storage in
 * LiteDB and for Excel import and export through MiniExcel column attributes. Under LiteDB's
 * convention Id is the document key, so the card's ICCID serves as the key.
 */
using LiteDB;

using MiniExcelLibs.Attributes;

namespace CCVoice.Server.Entitys
{
    /// <summary>
    /// SIM卡绑定信息
    /// </summary>
    public class SimCardBindingInfo
    {
        [ExcelIgnore(true)]
        public string Id { get; set; }

        /// <summary>
        /// Reads and writes Id directly, so ICCID and Id can never differ, and setting either one
        /// changes the key.
        /// </summary>
        public string ICCID { get => Id; set { Id = value; } }

        private string phoneNumber;
        [ExcelColumnName("卡号码")]
        public string PhoneNumber { get => phoneNumber; set => phoneNumber = value; }
        private bool isInserted;
        /// <summary>
        /// BsonIgnore keeps this out of the database, so it holds the default false after every
        /// load; IMEI is treated the same way.
        /// </summary>
        [ExcelIgnore(true)]
        [BsonIgnore]
        public bool IsInserted { get => isInserted; set { isInserted = value; } }

        private int? enterpriseId;
        [ExcelColumnName("企业id")]
        public int? EnterpriseId { get => enterpriseId; set { enterpriseId = value; } }

        private int? userId;
        [ExcelColumnName("用户id")]
        public int? UserId { get => userId; set { userId = value; } }

        private string imei;
        [BsonIgnore]
        public string IMEI { get => imei; set { imei = value; } }

        private string bindId;
        [ExcelColumnName("绑定编号")]
        public string BindId { get => bindId; set { bindId = value; } }
        private string memo;
        [ExcelColumnName("备注")]
        public string MEMO { get => memo; set { memo = value; } }
    }
}
