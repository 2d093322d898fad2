// Stand-in for SIPSorceryMedia.Abstractions: the audio source/sink/encoder interfaces, formats and format manager.
using System.Net;

namespace SIPSorceryMedia.Abstractions
{
    /// <summary>
    /// Only the 8 kHz rate is defined here, while SIPSorceryMedia.Abstractions also lists higher
    /// rates such as 16 kHz.
    /// </summary>
    public enum AudioSamplingRatesEnum { Rate8KHz = 8000 }

    public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);
    public delegate void RawAudioSampleDelegate(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);
    public delegate void SourceErrorDelegate(string errorMessage);

    public class AudioFormat
    {
        /// <summary>RTP payload type, e.g. 0 for PCMU</summary>
        public int FormatID;
        public string FormatName;
        public int ClockRate;
        public int RtpClockRate;
        public int ChannelCount = 1;

        public AudioFormat(int formatID, string formatName, int clockRate, int rtpClockRate, int channelCount = 1)
        {
            FormatID = formatID;
            FormatName = formatName;
            ClockRate = clockRate;
            RtpClockRate = rtpClockRate;
            ChannelCount = channelCount;
        }
    }

    public interface IAudioEncoder
    {
        List<AudioFormat> SupportedFormats { get; }
        byte[] EncodeAudio(short[] pcm, AudioFormat format);
        short[] DecodeAudio(byte[] encodedSample, AudioFormat format);
    }

    /// <summary>
    /// This interface declares fewer members than the library's IAudioSource, which also has pause,
    /// resume and format-listing methods.
    /// </summary>
    public interface IAudioSource
    {
        event EncodedSampleDelegate OnAudioSourceEncodedSample;
        void SetAudioSourceFormat(AudioFormat audioFormat);
        Task StartAudio();
        Task CloseAudio();
    }

    public interface IAudioSink
    {
        void SetAudioSinkFormat(AudioFormat audioFormat);
        void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload);
        Task StartAudioSink();
        Task CloseAudioSink();
    }

    public class MediaEndPoints
    {
        public IAudioSource AudioSource { get; set; }
        public IAudioSink AudioSink { get; set; }
    }

    /// <summary>The formats an end point offers, narrowed by RestrictFormats, and the one chosen.</summary>
    public class MediaFormatManager<T>
    {
        private List<T> _formats;

        public T SelectedFormat { get; private set; }

        public MediaFormatManager(List<T> supportedFormats)
        {
            _formats = supportedFormats.ToList();
            SelectedFormat = _formats.FirstOrDefault();
        }

        public List<T> GetSourceFormats() => _formats.ToList();

        public void RestrictFormats(Func<T, bool> filter)
        {
            _formats = _formats.Where(filter).ToList();
            SelectedFormat = _formats.FirstOrDefault();
        }

        public void SetSelectedFormat(T format) => SelectedFormat = format;
    }
}
