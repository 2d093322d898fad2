namespace Alsa.Net
{
    /// <summary>
    ///     声卡设备
    /// </summary>
    public interface ISoundDevice : IDisposable
    {
        /// <summary>打开扬声器，循环写出 AddSamples 排队的数据，直到取消或 ClosePlayback</summary>
        void StartPlay(CancellationToken cancellationToken);
        /// <summary>排队待播放的 S16_LE 数据</summary>
        void AddSamples(byte[] data);
        /// <summary>打开麦克风，每 20ms 一帧触发 OnDataAvailable，直到取消或 CloseRecord</summary>
        void StartRecord(CancellationToken cancellationToken);
        /// <summary>麦克风数据（20ms 一帧）</summary>
        event Action<ISoundDevice, byte[]> OnDataAvailable;
        void ClosePlayback();
        void CloseRecord();
        /// <summary>播放音量，0-100</summary>
        long PlaybackVolume { get; set; }
        /// <summary>录音音量，0-100</summary>
        long RecordingVolume { get; set; }
        bool PlaybackMute { get; set; }
        bool RecordingMute { get; set; }
        /// <summary>最近一秒麦克风读到的数据量，KB/s</summary>
        double MicRate { get; }
        /// <summary>最近一秒写入扬声器的数据量，KB/s</summary>
        double SpkRate { get; }
        /// <summary>声卡已不存在（ALSA 报 ENODEV/EIO/EBADFD）</summary>
        event Action<ISoundDevice> OnDeviceNotFound;
    }
}
