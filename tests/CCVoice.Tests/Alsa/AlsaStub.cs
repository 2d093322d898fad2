using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CCVoice.Tests.Alsa
{
    /// <summary>
    ///     Points ALSA at the sound-card stand-in (stubs/alsa/asound-stub.conf) before any ALSA call, with a folder of
    ///     this test run's own for playback.raw / capture.raw, so parallel runs do not collide.
    /// </summary>
    static class AlsaStub
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "ccvoice-alsa-" + Guid.NewGuid().ToString("N"));
        public const string Pcm = "hw:CARD=Stub,DEV=0";
        public const string Mixer = "hw:Stub";
        public static string PlaybackFile => Path.Combine(Dir, "playback.raw");
        public static string CaptureFile => Path.Combine(Dir, "capture.raw");

        // alsa-lib reads the C environment, which Environment.SetEnvironmentVariable does not change
        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Dir);
            var conf = Path.GetFullPath(Path.Combine(SourceDir(), "..", "..", "..", "stubs", "alsa", "asound-stub.conf"));
            setenv("ALSA_CONFIG_PATH", "/usr/share/alsa/alsa.conf:" + conf, 1);
            setenv("ALSA_STUB_DIR", Dir, 1);
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try { Directory.Delete(Dir, true); } catch (IOException) { }
            };
        }

        static string SourceDir([CallerFilePath] string path = null) => Path.GetDirectoryName(path);
    }
}
