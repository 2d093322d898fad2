/*
 * Binds the libasound calls for PCM playback and capture and for simple-mixer volume and switch
 * control, along with the enum values passed to them. Most of these calls return a negative error
 * code on failure. Check turns such a code into an AlsaDeviceException carrying snd_strerror's
 * text. It passes a zero or positive result, such as a frame count, back to the caller.
 */
using System.Runtime.InteropServices;

namespace Alsa.Net.Internal
{
    /// <summary>
    ///     libasound 调用（C 的 long 在 Linux 上与指针同宽，用 nint 表示）
    /// </summary>
    static unsafe class InteropAlsa
    {
        const string Lib = "libasound.so.2";

        /// <summary>
        /// These match ALSA's snd_pcm_stream_t, snd_pcm_format_t and snd_pcm_access_t values;
        /// UnixSoundDevice opens every PCM as interleaved S16_LE.
        /// </summary>
        public const int SND_PCM_STREAM_PLAYBACK = 0;
        public const int SND_PCM_STREAM_CAPTURE = 1;
        public const int SND_PCM_FORMAT_S16_LE = 2;
        public const int SND_PCM_ACCESS_RW_INTERLEAVED = 3;

        [DllImport(Lib)] static extern IntPtr snd_strerror(int errnum);
        /// <summary>
        /// snd_strerror returns a C string owned by the library; it is copied into a managed string
        /// here and nothing is freed.
        /// </summary>
        public static string StrError(int errnum) => Marshal.PtrToStringAnsi(snd_strerror(errnum));

        [DllImport(Lib)] public static extern int snd_pcm_open(out IntPtr pcm, string name, int stream, int mode);
        /// <summary>
        /// softResample 1 lets ALSA convert a rate the hardware lacks; latencyUs is the wanted
        /// buffer latency in microseconds.
        /// </summary>
        [DllImport(Lib)] public static extern int snd_pcm_set_params(IntPtr pcm, int format, int access, uint channels, uint rate, int softResample, uint latencyUs);
        /// <summary>
        /// frames counts frames, not bytes: one frame holds one sample for every channel. The
        /// result is the number of frames moved, or a negative error code.
        /// </summary>
        [DllImport(Lib)] public static extern nint snd_pcm_writei(IntPtr pcm, byte* buffer, nuint frames);
        [DllImport(Lib)] public static extern nint snd_pcm_readi(IntPtr pcm, byte* buffer, nuint frames);
        /// <summary>
        /// A non-zero silent keeps recovery from underrun, overrun or suspend off stderr; a
        /// negative result means the error could not be handled.
        /// </summary>
        [DllImport(Lib)] public static extern int snd_pcm_recover(IntPtr pcm, int err, int silent);
        [DllImport(Lib)] public static extern int snd_pcm_drop(IntPtr pcm);
        [DllImport(Lib)] public static extern int snd_pcm_close(IntPtr pcm);

        [DllImport(Lib)] public static extern int snd_mixer_open(out IntPtr mixer, int mode);
        [DllImport(Lib)] public static extern int snd_mixer_attach(IntPtr mixer, string name);
        [DllImport(Lib)] public static extern int snd_mixer_selem_register(IntPtr mixer, IntPtr options, IntPtr classp);
        [DllImport(Lib)] public static extern int snd_mixer_load(IntPtr mixer);
        [DllImport(Lib)] public static extern int snd_mixer_close(IntPtr mixer);
        [DllImport(Lib)] public static extern IntPtr snd_mixer_first_elem(IntPtr mixer);
        [DllImport(Lib)] public static extern IntPtr snd_mixer_elem_next(IntPtr elem);

        [DllImport(Lib)] public static extern int snd_mixer_selem_has_playback_volume(IntPtr elem);
        [DllImport(Lib)] public static extern int snd_mixer_selem_has_capture_volume(IntPtr elem);
        [DllImport(Lib)] public static extern int snd_mixer_selem_has_playback_switch(IntPtr elem);
        [DllImport(Lib)] public static extern int snd_mixer_selem_has_capture_switch(IntPtr elem);
        [DllImport(Lib)] public static extern int snd_mixer_selem_get_playback_volume_range(IntPtr elem, out nint min, out nint max);
        [DllImport(Lib)] public static extern int snd_mixer_selem_get_capture_volume_range(IntPtr elem, out nint min, out nint max);
        [DllImport(Lib)] public static extern int snd_mixer_selem_get_playback_volume(IntPtr elem, int channel, out nint value);
        [DllImport(Lib)] public static extern int snd_mixer_selem_get_capture_volume(IntPtr elem, int channel, out nint value);
        [DllImport(Lib)] public static extern int snd_mixer_selem_set_playback_volume_all(IntPtr elem, nint value);
        [DllImport(Lib)] public static extern int snd_mixer_selem_set_capture_volume_all(IntPtr elem, nint value);
        [DllImport(Lib)] public static extern int snd_mixer_selem_get_playback_switch(IntPtr elem, int channel, out int value);
        [DllImport(Lib)] public static extern int snd_mixer_selem_get_capture_switch(IntPtr elem, int channel, out int value);
        [DllImport(Lib)] public static extern int snd_mixer_selem_set_playback_switch_all(IntPtr elem, int value);
        [DllImport(Lib)] public static extern int snd_mixer_selem_set_capture_switch_all(IntPtr elem, int value);

        /// <summary>失败（负返回值）时抛出 AlsaDeviceException，附 snd_strerror 文本</summary>
        public static int Check(int err, string what)
        {
            // Example: snd_pcm_open failing with -ENODEV throws with code -ENODEV and the message
            // "snd_pcm_open <name>: " followed by ALSA's text.
            if (err < 0) throw new AlsaDeviceException(err, $"{what}: {StrError(err)}");
            return err;
        }
    }
}
