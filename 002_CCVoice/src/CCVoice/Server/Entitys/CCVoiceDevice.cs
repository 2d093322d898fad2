/*
 * Holds one voice device's record in three layers: configuration and counters that LiteDB stores,
 * live modem and call state marked BsonIgnore so it is rebuilt after each load, and the column
 * layout used by MiniExcel import/export and BootstrapBlazor tables. Every property is a plain
 * field wrapper with no validation. CallInRewrite and MaxMin also refresh UpdateTime when set. Id
 * is the storage key, and IMEI is a second name for the same value, so the spreadsheet and the
 * table show the key under that heading.
 */
using Alsa.Net.Entitys;
using BootstrapBlazor.Components;
using CCVoice.Server.Tools;
using LiteDB;
using MiniExcelLibs.Attributes;
using System;
using System.ComponentModel;
using System.Security.Principal;

namespace CCVoice.Server.Entitys
{
    public class CCVoiceDevice : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged. When no name is passed, the compiler supplies the calling
        /// member's name. With no subscribers nothing happens.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// ID
        /// </summary>
        [ExcelIgnore(true)]
        [AutoGenerateColumn(Ignore = true)]
        public string Id { get; set; }
        /// <summary>
        /// IMEI
        /// </summary>
        [BsonIgnore]
        [ExcelColumnWidth(17)]
        [AutoGenerateColumn(Readonly = true)]
        public string IMEI
        {
            // IMEI has no field of its own; it reads and writes Id, which LiteDB uses as the
            // document key by convention. BsonIgnore keeps the value from being stored twice, and
            // an IMEI column in an imported sheet becomes the record's Id.
            get { return Id; }
            set
            {
                // Assigning IMEI replaces Id, the value the record is keyed by.
                Id = value;

            }
        }

        /// <summary>
        /// This flag is not stored and not in the sheet, so after a reload or an import it starts
        /// false until something sets it.
        /// </summary>
        bool isInserted;
        /// <summary>
        /// 是否已插入
        /// </summary>
        [BsonIgnore]
        [ExcelIgnore(true)]
        [DisplayName("已插入")]
        [AutoGenerateColumn(Editable = false)]
        public bool IsInserted
        {
            get { return isInserted; }
            set
            {

                isInserted = value;
            }
        }
        /// <summary>
        /// 是否启用
        /// </summary>
        bool isEnable = true;
        /// <summary>
        /// 是否启用
        /// </summary>
        [ExcelIgnore(true)]
        [AutoGenerateColumn(Editable = false, Ignore = true)]
        public bool IsEnable
        {
            // New instances start true. The value is stored but left out of the sheet, so a device
            // built from an imported row keeps the true default.
            get { return isEnable; }
            set
            {

                isEnable = value;
            }
        }
        /// <summary>
        /// 本地端口
        /// </summary>
        int localPort = 5060;
        /// <summary>
        /// 本地端口
        /// </summary>
        [ExcelColumnName("本地端口(5060~5999)")]
        [ExcelColumnWidth(24)]
        [DisplayName("本地端口")]
        public int LocalPort
        {
            // New instances start at 5060. The setter accepts any int; the 5060~5999 range appears
            // only as text in the spreadsheet header.
            get { return localPort; }
            set
            {

                localPort = value;
            }
        }
        string serverHost;
        /// <summary>
        /// 服务器IP
        /// </summary>
        [ExcelColumnName("服务器IP")]
        [ExcelColumnWidth(20)]
        [DisplayName("服务器IP")]
        [AutoGenerateColumn(Editable = false)]
        public string ServerHost
        {
            // ServerHost, SipAccount and SipPass are stored and exported as plain strings, and
            // their setters do no format checks.
            get { return serverHost; }
            set
            {

                serverHost = value;
            }
        }
        string sipAccount;
        /// <summary>
        /// SIP账户
        /// </summary>
        [ExcelColumnName("SIP账号")]
        [ExcelColumnWidth(15)]
        [DisplayName("SIP账号")]
        [AutoGenerateColumn(Editable = false)]
        public string SipAccount
        {
            get { return sipAccount; }
            set
            {

                sipAccount = value;
            }
        }
        string sipPass;
        /// <summary>
        /// SIP密码
        /// </summary>
        [ExcelColumnName("SIP密码")]
        [ExcelColumnWidth(15)]
        [DisplayName("SIP密码")]
        [AutoGenerateColumn(Editable = false)]
        public string SipPass
        {
            get { return sipPass; }
            set
            {

                sipPass = value;
            }
        }
        bool isRegster = true;
        /// <summary>
        /// 是否需要注册
        /// </summary>
        [ExcelColumnName("是否注册(TRUE/FALSE)")]
        [ExcelColumnWidth(24)]
        [DisplayName("是否注册")]
        [AutoGenerateColumn(Editable = false)]
        public bool IsRegster
        {
            // Starts true, so a device is set to register unless a record or a FALSE cell in the
            // sheet says otherwise.
            get { return isRegster; }
            set
            {

                isRegster = value;
            }
        }
        int regInterval = 120;
        /// <summary>
        /// 注册间隔(秒)
        /// </summary>
        [ExcelColumnName("注册间隔(秒)")]
        [ExcelColumnWidth(15)]
        [DisplayName("注册间隔(秒)")]
        [AutoGenerateColumn(Editable = false)]
        public int RegInterval
        {
            // Value is in seconds and starts at 120. Zero or negative values are kept unchanged.
            get { return regInterval; }
            set
            {

                regInterval = value;
            }
        }

        string callInRewrite;
        /// <summary>
        /// 呼入改写
        /// </summary>
        [ExcelColumnName("呼入被叫改写")]
        [ExcelColumnWidth(15)]
        [DisplayName("呼入被叫改写")]
        [AutoGenerateColumn(Editable = false)]
        public string CallInRewrite
        {
            get { return callInRewrite; }
            set
            {

                callInRewrite = value;
                // Stamps UpdateTime with the current UTC time shifted by Global.DateTimeZoneOffset
                // seconds. The stamp keeps a +00:00 offset, so it holds a shifted wall-clock time
                // rather than a true zone. For example, with an offset of 3600, a set at 10:00 UTC
                // records 11:00+00:00. Any assignment moves the stamp, including one made while a
                // record is loaded.
                UpdateTime = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);
            }
        }
        bool isRegstered;
        /// <summary>
        /// 注册状态
        /// </summary>
        [BsonIgnore]
        [ExcelIgnore(true)]
        [DisplayName("SIP状态")]
        [AutoGenerateColumn(Editable = false)]
        public bool IsRegstered
        {
            // This property and the other BsonIgnore properties below hold live state. After every
            // reload from storage they begin at false, 0 or null.
            get { return isRegstered; }
            set
            {

                isRegstered = value;
            }
        }
        int rssi;
        /// <summary>
        /// 信号
        /// </summary>
        [BsonIgnore]
        [ExcelIgnore(true)]
        [DisplayName("信号")]
        [AutoGenerateColumn(Editable = false)]
        public int Rssi
        {
            get { return rssi; }
            set
            {

                rssi = value;
            }
        }

        bool isSimOk;
        /// <summary>
        /// SIM卡状态
        /// </summary>
        [BsonIgnore]
        [ExcelIgnore(true)]
        [DisplayName("SIM卡")]
        [AutoGenerateColumn(Editable = false)]
        public bool IsSimOK
        {
            get { return isSimOk; }
            set
            {

                isSimOk = value;
            }
        }
        bool isVolteOK;
        /// <summary>
        /// LTE语音状态
        /// </summary>
        [BsonIgnore]
        [ExcelIgnore(true)]
        [DisplayName("LTE语音")]
        [AutoGenerateColumn(Editable = false)]
        public bool IsVolteOK
        {
            get { return isVolteOK; }
            set
            {

                isVolteOK = value;
            }
        }
        string status;
        /// <summary>
        /// 运行状态
        /// </summary>
        [BsonIgnore]
        [ExcelIgnore(true)]
        [DisplayName("设备状态")]
        [AutoGenerateColumn(Editable = false)]
        public string Status
        {
            get { return status; }
            set
            {

                status = value;
            }
        }
        string mediaCodec;
        /// <summary>
        /// 使用的媒体编码
        /// </summary>
        [BsonIgnore]
        [ExcelIgnore(true)]
        [DisplayName("编码")]
        [AutoGenerateColumn(Editable = false)]
        public string MediaCodec
        {
            get { return mediaCodec; }
            set
            {

                mediaCodec = value;
            }
        }

        string caller;
        /// <summary>
        /// 主叫号码
        /// </summary>
        [BsonIgnore]
        [ExcelIgnore(true)]
        [DisplayName("主叫")]
        [AutoGenerateColumn(Editable = false)]
        public string Caller
        {
            get { return caller; }
            set
            {

                caller = value;
            }
        }
        string callee;
        /// <summary>
        /// 被叫号码
        /// </summary>
        [BsonIgnore]
        [ExcelIgnore(true)]
        [DisplayName("被叫")]
        [AutoGenerateColumn(Editable = false)]
        public string Callee
        {
            get { return callee; }
            set
            {

                callee = value;
            }
        }

        /// <summary>
        /// 最后呼叫
        /// </summary>
        DateTimeOffset? lastCallTime;
        /// <summary>
        /// 最后呼叫
        /// </summary>
        [ExcelColumnName("上次呼叫时间")]
        [ExcelColumnWidth(19)]
        [ExcelFormat("yyyy-MM-dd HH:mm:ss")]
        [DisplayName("最近呼叫")]
        [AutoGenerateColumn(Editable = false)]
        public DateTimeOffset? LastCallTime
        {
            // Nullable and stored. The sheet writes it with the yyyy-MM-dd HH:mm:ss pattern.
            get { return lastCallTime; }
            set
            {

                lastCallTime = value;
            }
        }

        int todayMin;
        /// <summary>
        /// 今日时长
        /// </summary>
        [ExcelColumnName("今日分钟数")]
        [ExcelColumnWidth(15)]
        [DisplayName("今日分钟")]
        [AutoGenerateColumn(Editable = false)]
        public int TodayMin
        {
            // TodayMin, UsedMin and MaxMin are whole minutes, stored and exported. Nothing in this
            // class rolls them over at day or month boundaries or checks UsedMin against MaxMin.
            get { return todayMin; }
            set
            {

                todayMin = value;
            }
        }
        int usedMin;
        /// <summary>
        /// 本月内已经使用的分钟数
        /// </summary>
        [ExcelColumnName("已用分钟数")]
        [ExcelColumnWidth(15)]
        [DisplayName("已用分钟")]
        [AutoGenerateColumn(Editable = false)]
        public int UsedMin
        {
            get { return usedMin; }
            set
            {

                usedMin = value;
            }
        }
        int maxMin;
        /// <summary>
        /// 本月最大通话分钟数
        /// </summary>
        [ExcelColumnName("最大分钟数")]
        [ExcelColumnWidth(15)]
        [DisplayName("最大分钟")]
        [AutoGenerateColumn(Editable = false)]
        public int MaxMin
        {
            get { return maxMin; }
            set
            {

                maxMin = value;
                // Only MaxMin and CallInRewrite refresh UpdateTime. Changes to TodayMin, UsedMin
                // or the call counters leave it as it was.
                UpdateTime = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);
            }
        }
        /// <summary>
        /// 最大分钟数统计月份
        /// </summary>
        DateTimeOffset? usedMinTime;
        /// <summary>
        /// 最大分钟数统计月份
        /// </summary>
        [ExcelColumnName("统计月份")]
        [ExcelColumnWidth(15)]
        [ExcelFormat("yyyy-MM")]
        [DisplayName("统计月份")]
        [AutoGenerateColumn(Editable = false)]
        public DateTimeOffset? UsedMinTime
        {
            // The full value is stored, but the yyyy-MM export format shows only year and month in
            // the sheet.
            get { return usedMinTime; }
            set
            {

                usedMinTime = value;
            }
        }

        int ansCount;
        /// <summary>
        /// 今日接通
        /// </summary>
        [ExcelIgnore(true)]
        [DisplayName("接通(今日)")]
        [AutoGenerateColumn(Editable = false)]
        public int AnsCount
        {
            // AnsCount and CallCount are stored, so they survive restarts. ExcelIgnore keeps them
            // out of the sheet.
            get { return ansCount; }
            set
            {

                ansCount = value;
            }
        }
        int callCount;
        [ExcelIgnore(true)]
        [DisplayName("呼出(今日)")]
        [AutoGenerateColumn(Editable = false)]
        public int CallCount
        {
            get { return callCount; }
            set
            {

                callCount = value;
            }
        }
        double ansRate;
        /// <summary>
        /// 今日接通率
        /// </summary>
        [ExcelIgnore(true)]
        [DisplayName("接通率(今日)")]
        [AutoGenerateColumn(Editable = false)]
        public double AnsRate
        {
            // Stored as its own value. Nothing here computes it from AnsCount and CallCount, so
            // code that changes the counts must set it too.
            get { return ansRate; }
            set
            {

                ansRate = value;
            }
        }

        bool isEnableAudio;
        /// <summary>
        /// 语音线路是否可用
        /// </summary>
        [BsonIgnore]
        [ExcelIgnore(true)]
        [DisplayName("语音通道")]
        [AutoGenerateColumn(Editable = false)]
        public bool IsEnableAudio
        {
            get { return isEnableAudio; }
            set
            {

                isEnableAudio = value;
            }
        }

        AlsaDeviceInfo adi;
        /// <summary>
        /// Alsa语音设备
        /// </summary>
        [ExcelIgnore(true)]
        [AutoGenerateColumn(Editable = false, Ignore = true)]
        public AlsaDeviceInfo AlsaDevice
        {
            // Stored with the record, unlike most hardware fields, but hidden from both the sheet
            // and the table.
            get { return adi; }
            set
            {

                adi = value;
            }
        }
        string port;
        /// <summary>
        /// 设备端口
        /// </summary>
        [BsonIgnore]
        [ExcelIgnore(true)]
        [DisplayName("端口")]
        [AutoGenerateColumn(Editable = false)]
        public string Port
        {
            get { return port; }
            set
            {

                port = value;
            }
        }

        string _operator;
        /// <summary>
        /// SIM卡运营商
        /// </summary>
        [BsonIgnore]
        [ExcelIgnore(true)]
        [DisplayName("运营商")]
        [AutoGenerateColumn(Editable = false)]
        public string Operator
        {
            get { return _operator; }
            set
            {
                _operator = value;
            }
        }
        string iccid;
        /// <summary>
        /// 电话卡的ICCID
        /// </summary>
        [BsonIgnore]
        [ExcelColumnWidth(23)]
        [AutoGenerateColumn(Editable = false)]
        public string ICCID
        {
            // ICCID is BsonIgnore but not ExcelIgnore. It appears in exports but is not stored, so
            // a value read from an imported sheet exists only in memory.
            get { return iccid; }
            set
            {
                
                iccid = value;
            }
        }

        string deviceModel;
        /// <summary>
        /// 设备型号
        /// </summary>
        [ExcelIgnore(true)]
        [DisplayName("设备型号")]
        [AutoGenerateColumn(Editable = false)]
        public string DeviceModel
        {
            // DeviceModel is stored but kept out of the sheet. FirmwareVersion, next, is the
            // reverse case for storage: it is not stored.
            get { return deviceModel; }
            set
            {

                deviceModel = value;
            }
        }
        string firmwareVersion;
        /// <summary>
        /// 设备固件版本
        /// </summary>
        [BsonIgnore]
        [ExcelIgnore(true)]
        [DisplayName("固件版本")]
        [AutoGenerateColumn(Editable = false)]
        public string FirmwareVersion
        {
            get { return firmwareVersion; }
            set
            {

                firmwareVersion = value;
            }
        }
        /// <summary>
        /// 更新时间
        /// </summary>
        DateTimeOffset updateTime;
        /// <summary>
        /// 更新时间
        /// </summary>
        [ExcelColumnName("更新时间")]
        [ExcelColumnWidth(19)]
        [ExcelFormat("yyyy-MM-dd HH:mm:ss")]
        [DisplayName("更新时间")]
        [AutoGenerateColumn(Editable = false)]
        public DateTimeOffset UpdateTime
        {
            // Not nullable, so it holds default(DateTimeOffset) until a value is loaded or one of
            // the stamping setters runs.
            get { return updateTime; }
            set
            {

                updateTime = value;
            }
        }

        /// <summary>
        /// IMSI
        /// </summary>
        [ExcelIgnore(true)]
        [BsonIgnore]
        [AutoGenerateColumn(Editable = false)]
        public string IMSI { get; set; }

        /// <summary>
        /// 固件编号
        /// </summary>
        [ExcelIgnore(true)]
        [BsonIgnore]
        [AutoGenerateColumn(Editable = false, Ignore = true)]
        public string SN { get; set; }
        /// <summary>
        /// 硬件模块型号
        /// </summary>
        [ExcelIgnore(true)]
        [BsonIgnore]
        [AutoGenerateColumn(Editable = false, Ignore = true)]
        public string Model { get; set; }
        /// <summary>
        /// 核心固件型号
        /// </summary>
        [ExcelIgnore(true)]
        [BsonIgnore]
        [AutoGenerateColumn(Editable = false, Ignore = true)]
        public string CoreModel { get; set; }
        /// <summary>
        /// 核心固件版本
        /// </summary>
        [ExcelIgnore(true)]
        [BsonIgnore]
        [AutoGenerateColumn(Editable = false, Ignore = true)]
        public string CoreVersion { get; set; }
    }
}
