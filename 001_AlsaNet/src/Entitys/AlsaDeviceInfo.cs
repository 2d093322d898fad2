namespace Alsa.Net.Entitys
{
    /// <summary>
    ///     声卡信息（随设备记录存入 LiteDB）
    /// </summary>
    public class AlsaDeviceInfo
    {
        /// <summary>声卡名，/proc/asound/cards 中的 id</summary>
        public string CardName { get; set; }
        /// <summary>PCM 设备名，如 hw:CARD=X,DEV=0</summary>
        public string AlsaDeviceName { get; set; }
        /// <summary>混音器设备名，如 hw:X</summary>
        public string AlsaMixerName { get; set; }
        /// <summary>USB ID（vendor:product）</summary>
        public string UsbID { get; set; }
        /// <summary>播放音量，0-100（占混音器音量范围的百分比）</summary>
        public long PlaybackVolume { get; set; } = 100;
        /// <summary>录音音量，0-100（占混音器音量范围的百分比）</summary>
        public long RecordingVolume { get; set; } = 100;
    }
}
