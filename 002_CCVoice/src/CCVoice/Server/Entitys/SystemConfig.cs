/*
 * Application settings edited in a BootstrapBlazor form. AutoGenerateColumn groups the fields by
 * GroupOrder into general (0), SIP (1), OpenApi (2) and scheduled-task (3) sections. Cols sets
 * field width on the 12-column grid, so a 4-wide switch and its 8-wide text field share one row.
 * DisplayName gives the labels, and PlaceHolder marks the schedule fields as Cron text. IsSaveCdr
 * and CdrFilePath are hidden from the form by Ignore, and AuthKey has no setter and always returns
 * Global.AuthKey.
 */
using BootstrapBlazor.Components;

using CCVoice.Server.Tools;

using System.ComponentModel;

namespace CCVoice.Server.Entitys
{
    /// <summary>
    /// Each scheduled reboot or power-off switch pairs with a Cron string. Only the first reboot is
    /// on by default, and its "0 0 0 * * *" uses six fields with seconds first, meaning every day
    /// at 00:00:00. The other Cron strings start as null.
    /// </summary>
    public class SystemConfig
    {
        /// <summary>
        /// 是否开启USB插入唤醒
        /// </summary>
        [AutoGenerateColumn(GroupName = "一般设置", GroupOrder = 0)]
        [DisplayName("USB插入监测")]
        public bool IsAutoCheckUSB { get; set; } = true;

        /// <summary>
        /// 是否将端口信息保存为文件
        /// </summary>
        [AutoGenerateColumn(GroupName = "一般设置", GroupOrder = 0)]
        [DisplayName("USB端口绑定")]
        public bool IsSaveUsbPortInfo { get; set; } = true;
        /// <summary>
        /// 闲时是否自动更新
        /// </summary>
        [AutoGenerateColumn(GroupName = "一般设置", GroupOrder = 0)]
        [DisplayName("闲时自动升级")]
        public bool IsAutoUpdate { get; set; } = true;

        /// <summary>
        /// 定时重启[1]
        /// </summary>
        [AutoGenerateColumn(Cols = 4, GroupName = "定时任务", GroupOrder = 3)]
        [DisplayName("定时重启[1]")]
        public bool IsAutoReboot1 { get; set; } = true;
        /// <summary>
        /// 重启[1]时间
        /// </summary>
        [AutoGenerateColumn(Cols = 8, GroupName = "定时任务", GroupOrder = 3)]
        [PlaceHolder("Cron格式")]
        [DisplayName("重启[1]时间")]
        public string AutoRebootCron1 { get; set; } = "0 0 0 * * *";

        /// <summary>
        /// 定时重启[2]
        /// </summary>
        [AutoGenerateColumn(Cols = 4, GroupName = "定时任务", GroupOrder = 3)]
        [DisplayName("定时重启[2]")]
        public bool IsAutoReboot2 { get; set; }
        /// <summary>
        /// 重启[2]时间
        /// </summary>
        [AutoGenerateColumn(Cols = 8, GroupName = "定时任务", GroupOrder = 3)]
        [PlaceHolder("Cron格式")]
        [DisplayName("重启[2]时间")]
        public string AutoRebootCron2 { get; set; }

        /// <summary>
        /// 定时关机1
        /// </summary>
        [AutoGenerateColumn(Cols = 4, GroupName = "定时任务", GroupOrder = 3)]
        [DisplayName("定时关机[1]")]
        public bool IsAutoPoweroff { get; set; }
        /// <summary>
        /// 关机[1]时间
        /// </summary>
        [AutoGenerateColumn(Cols = 8, GroupName = "定时任务", GroupOrder = 3)]
        [PlaceHolder("Cron格式")]
        [DisplayName("定时关机[1]时间")]
        public string AutoPoweroffCron { get; set; }

        /// <summary>
        /// 定时关机2
        /// </summary>
        [AutoGenerateColumn(Cols = 4, GroupName = "定时任务", GroupOrder = 3)]
        [DisplayName("定时关机[2]")]
        public bool IsAutoPoweroff2 { get; set; }
        /// <summary>
        /// 关机[2]时间
        /// </summary>
        [AutoGenerateColumn(Cols = 8, GroupName = "定时任务", GroupOrder = 3)]
        [PlaceHolder("Cron格式")]
        [DisplayName("定时关机[2]时间")]
        public string AutoPoweroffCron2 { get; set; }

        /// <summary>
        /// 是否保存话单
        /// </summary>
        [AutoGenerateColumn(Ignore = true, GroupName = "一般设置", GroupOrder = 0)]
        [DisplayName("是否保存话单")]
        public bool IsSaveCdr { get; set; } = false;
        /// <summary>
        /// 话单文件路径
        /// </summary>        
        [AutoGenerateColumn(Ignore = true, GroupName = "一般设置", GroupOrder = 0)]
        [DisplayName("CDR文件路径")]
        public string CdrFilePath { get; set; }

        /// <summary>
        /// Early-media (ringing/183) mode defaults to 1; it is a plain int, so this class applies
        /// no range check.
        /// </summary>
        private int rinningType = 1;
        /// <summary>
        /// 通话ringing/183的编码协商
        /// </summary>
        [DisplayName("早期媒体方式")]
        [AutoGenerateColumn(GroupName = "SIP设置", GroupOrder = 1)]
        public int RinningType { get => rinningType; set => rinningType = value; }

        /// <summary>
        /// Codec negotiation mode defaults to 1, with no range check here.
        /// </summary>
        private int negotiate = 1;
        /// <summary>
        /// 通话协商编码
        /// </summary>   
        [DisplayName("编码协商模式")]
        [AutoGenerateColumn(GroupName = "SIP设置", GroupOrder = 1)]
        public int CodecNegotiateMode { get => negotiate; set => negotiate = value; }

        /// <summary>
        /// Low end of the RTP port range, default 6500; nothing here checks that it stays below
        /// RtpEndPort.
        /// </summary>
        private int rtpStartPort = 6500;
        /// <summary>
        /// RTP端口起始号
        /// </summary>
        [DisplayName("RTP端口起始号")]
        [AutoGenerateColumn(GroupName = "SIP设置", GroupOrder = 1)]
        public int RtpStartPort { get => rtpStartPort; set => rtpStartPort = value; }
        /// <summary>
        /// High end of the RTP port range, default 60000; with the default start the span is 53,500
        /// ports wide, and no check keeps it within 65535.
        /// </summary>
        private int rtpEndPort = 60000;
        /// <summary>
        /// RTP端口结束号
        /// </summary>
        [DisplayName("RTP端口结束号")]
        [AutoGenerateColumn(GroupName = "SIP设置", GroupOrder = 1)]
        public int RtpEndPort { get => rtpEndPort; set => rtpEndPort = value; }

        /// <summary>
        /// Stores the choice index rather than seconds, so the default 0 is the option the summary
        /// maps to 300.
        /// </summary>
        private int sipExpireTimeType;
        /// <summary>
        /// 注册超时刷新类型 0 300 ,1 30,2 3600
        /// </summary>
        [DisplayName("SIP注册刷新时间")]
        [AutoGenerateColumn(GroupName = "SIP设置", GroupOrder = 1)]
        public int SipExpireTimeType { get => sipExpireTimeType; set => sipExpireTimeType = value; }

        /// <summary>
        /// Default 2; a SIP response code is at least 100, so this is a selector for the reply used
        /// when a device isn't ready, not the code itself.
        /// </summary>
        private int deviceNotOKRejectCode = 2;
        /// <summary>
        /// 未就绪应答码
        /// </summary>
        [DisplayName("未就绪返回信令")]
        [AutoGenerateColumn(GroupName = "SIP设置", GroupOrder = 1)]
        public int DeviceNotOKRejectCode { get => deviceNotOKRejectCode; set => deviceNotOKRejectCode = value; }

        /// <summary>
        /// Default 0, the selector for the reply when a call is not connected, kept apart from
        /// DeviceNotOKRejectCode.
        /// </summary>
        private int rejectCode;
        /// <summary>
        /// 应答码
        /// </summary>
        [DisplayName("未接通返回信令")]
        [AutoGenerateColumn(GroupName = "SIP设置", GroupOrder = 1)]
        public int RejectCode { get => rejectCode; set => rejectCode = value; }

        /// <summary>
        /// Gap between a device's outgoing calls, default 2; this class fixes no unit for it.
        /// </summary>
        private int deviceCallOutInterval = 2;
        /// <summary>
        /// 呼出间隔时间
        /// </summary>
        [DisplayName("设备呼出间隔")]
        [AutoGenerateColumn(GroupName = "SIP设置", GroupOrder = 1)]
        public int DeviceCallOutInterval { get => deviceCallOutInterval; set => deviceCallOutInterval = value; }

        /// <summary>
        /// Default 0 selects how the caller number is presented on incoming calls.
        /// </summary>
        private int callInCaller;
        /// <summary>
        /// 呼叫呼入时主叫选项
        /// </summary>
        [DisplayName("呼入-主叫号码")]
        [AutoGenerateColumn(GroupName = "SIP设置", GroupOrder = 1)]
        public int CallInCaller { get => callInCaller; set => callInCaller = value; }

        /// <summary>
        /// Defaults to true, so hanging up when the media stream breaks stays on unless it is
        /// cleared; Cols 12 gives it a full row.
        /// </summary>
        private bool mediaInterruptedHangupCall = true;
        /// <summary>
        /// 媒体中断时是否挂断
        /// </summary>
        [AutoGenerateColumn(Cols = 12, GroupName = "SIP设置", GroupOrder = 1)]
        [DisplayName("媒体中断时挂断")]
        public bool MediaInterruptedHangupCall { get => mediaInterruptedHangupCall; set => mediaInterruptedHangupCall = value; }

        /// <summary>
        /// Switch for fetching SIP accounts through the API, off by default; it shares a row with
        /// the 8-wide URL field.
        /// </summary>
        private bool isUseApi;
        //Api 相关
        [AutoGenerateColumn(Cols = 4, GroupName = "OpenApi", GroupOrder = 2)]
        [DisplayName("Api获取帐号")]
        public bool IsUseApi { get => isUseApi; set { isUseApi = value; } }
        /// <summary>
        /// Backing field for GetSipUrl, null until set.
        /// </summary>
        private string sipUrl;
        [AutoGenerateColumn(Cols = 8, GroupName = "OpenApi", GroupOrder = 2)]
        [DisplayName("Sip帐号拉取地址")]
        public string GetSipUrl { get => sipUrl; set { sipUrl = value; } }

        /// <summary>
        /// Off by default, so SMS reporting stays disabled until it is switched on.
        /// </summary>
        private bool isReportMsg = false;
        /// <summary>
        /// 是否将ATApi上报
        /// </summary>
        [AutoGenerateColumn(Cols = 4, GroupName = "OpenApi", GroupOrder = 2)]
        [DisplayName("是否上报短信")]
        public bool IsReportMsg { get => isReportMsg; set { isReportMsg = value; } }
        /// <summary>
        /// Report target paired with IsReportMsg, null until set.
        /// </summary>
        private string reportMsgUrl;
        [AutoGenerateColumn(Cols = 8, GroupName = "OpenApi", GroupOrder = 2)]
        [DisplayName("短信上报地址")]
        public string ReportMsgUrl { get => reportMsgUrl; set { reportMsgUrl = value; } }

        /// <summary>
        /// OPenApi使用的AuthKey
        /// </summary>
        [AutoGenerateColumn(Cols = 12, GroupName = "OpenApi", GroupOrder = 2)]
        [DisplayName("AuthKey")]
        public string AuthKey { get => Global.AuthKey; }
    }
}
