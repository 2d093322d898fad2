/*
 * Bundles the in-memory state of one voice channel. This includes its SIP client, serial port and
 * ALSA audio device, the stored CCVoiceDevice record, and the current call record. Flags cover
 * request timeouts, stop requests, usability and pending account checks. Every member is a plain
 * get/set with no locking or validation, and the setters raise no change events, so callers decide
 * when values change and how threads share them.
 */
using Alsa.Net.Entitys;
using CCVoice.Server.SIP;
using System;
using System.ComponentModel;

namespace CCVoice.Server.Entitys
{
    public class CallDevice : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Raises PropertyChanged for the given or compiler-supplied member name. Does nothing
            // when no one subscribes.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        SIPClient sc;
        /// <summary>
        /// SIP
        /// </summary>
        public SIPClient SC
        {
            get { return sc; }
            set
            {

                sc = value;
            }
        }
        /// <summary>
        /// 发送SIP请求是否超时
        /// </summary>
        bool isTimeOut;
        public bool IsTimeOut
        {
            get { return isTimeOut; }
            set
            {

                isTimeOut = value;
            }
        }
        /// <summary>
        /// 是否需要停止
        /// </summary>
        bool isStoped;
        public bool IsStoped
        {
            get { return isStoped; }
            set
            {

                isStoped = value;
            }
        }
        /// <summary>
        /// port口
        /// </summary>
        string port;
        public string Port
        {
            get { return port; }
            set
            {

                port = value;
            }
        }

        /// <summary>
        /// 串口
        /// </summary>
        System.IO.Ports.SerialPort sp;
        /// <summary>
        /// The port is only held here; nothing in this class opens, closes or disposes it.
        /// </summary>
        public System.IO.Ports.SerialPort SP
        {
            get { return sp; }
            set
            {

                sp = value;
            }
        }
        /// <summary>
        /// 是否正常可用
        /// </summary>
        bool isUseable;
        public bool IsUseable
        {
            get { return isUseable; }
            set
            {

                isUseable = value;
            }
        }

        /// <summary>
        /// 需要核查账户
        /// </summary>
        private bool neetUpdateAccount = true;

        /// <summary>
        /// Starts true, so a newly created channel is marked as needing its account checked until
        /// something sets it false.
        /// </summary>
        public bool NeedUpdateAccount
        {
            get { return neetUpdateAccount; }
            set
            {

                neetUpdateAccount = value;
            }
        }

        AlsaDeviceInfo adi;
        /// <summary>
        /// Alsa语音设备
        /// </summary>
        public AlsaDeviceInfo AlsaDevice
        {
            get { return adi; }
            set
            {

                adi = value;
            }
        }
        /// <summary>
        /// ICCID更新计数
        /// </summary>
        public int ICCIDReloadCount { get; set; }
        /// <summary>
        /// Links this runtime channel to its stored device record. This class's AlsaDevice is a
        /// separate field from CCVoiceDevice.AlsaDevice, so assigning one does not change the
        /// other.
        /// </summary>
        CCVoiceDevice device;
        /// <summary>
        /// 设备信息
        /// </summary>
        public CCVoiceDevice Device
        {
            get { return device; }
            set
            {

                device = value;
            }
        }
        CDR cdr;
        /// <summary>
        /// 通话实体
        /// </summary>
        public CDR Cdr
        {
            get { return cdr; }
            set
            {

                cdr = value;
            }
        }
        /// <summary>
        /// Nullable; null means no report time has been set on this instance.
        /// </summary>
        DateTimeOffset? lastreportTime;
        /// <summary>
        /// 最后上报时间
        /// </summary>
        public DateTimeOffset? LastreportTime
        {
            get { return lastreportTime; }
            set
            {

                lastreportTime = value;
            }
        }
    }
}
