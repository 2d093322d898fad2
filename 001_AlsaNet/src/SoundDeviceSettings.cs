/*
 * Names the PCM and mixer devices, and the channel counts and sample rates that UnixSoundDevice
 * opens them with; both rates default to 8000 Hz.
 */
namespace Alsa.Net
{
    /// <summary>
    ///     声卡设置
    /// </summary>
    public class SoundDeviceSettings
    {
        public string PlaybackDeviceName { get; set; }
        public string RecordingDeviceName { get; set; }
        public string MixerDeviceName { get; set; }
        public ushort PlayChannels { get; set; }
        public ushort RecordingChannels { get; set; }
        public uint PlaySampleRate { get; set; } = 8000;
        public uint RecordingSampleRate { get; set; } = 8000;
        public ushort RecordingBitsPerSample { get; set; } = 16;
    }
}
