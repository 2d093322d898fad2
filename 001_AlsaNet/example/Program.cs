// Plays and records a few 20 ms frames on one card: dotnet run -- [pcm name] [mixer name]
using Alsa.Net;

// The first argument names both the playback and the recording PCM, and the second names the
// mixer; each falls back to card 0 when absent.
var settings = new SoundDeviceSettings
{
    PlaybackDeviceName = args.Length > 0 ? args[0] : "hw:CARD=0,DEV=0",
    RecordingDeviceName = args.Length > 0 ? args[0] : "hw:CARD=0,DEV=0",
    MixerDeviceName = args.Length > 1 ? args[1] : "hw:0",
    PlayChannels = 1,
    RecordingChannels = 1,
};
using var device = AlsaDeviceBuilder.Create(settings, "example");
using var cts = new CancellationTokenSource();

try
{
    // Mixer errors are printed, and the example goes on to playback.
    Console.WriteLine($"playback volume: {device.PlaybackVolume}");
    device.PlaybackVolume = 80;
    Console.WriteLine($"playback volume set to {device.PlaybackVolume}");
}
catch (Exception e) { Console.WriteLine($"mixer: {e.Message}"); }

// 10 frames of a 500 Hz tone, 8 kHz mono S16_LE
var played = 0;
device.StartPlay(cts.Token);
for (var f = 0; f < 10; f++)
{
    // 320 bytes hold 160 mono 16-bit samples, 20 ms at 8000 Hz. Indexing samples as f * 160 + i
    // keeps the tone continuous from one frame to the next.
    var frame = new byte[320];
    for (var i = 0; i < 160; i++)
        BitConverter.TryWriteBytes(frame.AsSpan(i * 2), (short)(8000 * Math.Sin(2 * Math.PI * 500 * (f * 160 + i) / 8000)));
    device.AddSamples(frame);
    played += frame.Length;
}
// The ten frames hold 200 ms of sound. ClosePlayback empties the queue, so the example waits 300
// ms first to let them play.
Thread.Sleep(300);
device.ClosePlayback();
Console.WriteLine($"played {played} bytes");

var recorded = 0;
var frames = 0;
// The handler runs on the recording thread, hence Interlocked.
device.OnDataAvailable += (d, data) => { Interlocked.Add(ref recorded, data.Length); Interlocked.Increment(ref frames); };
device.StartRecord(cts.Token);
Thread.Sleep(1100);
device.CloseRecord();
Console.WriteLine($"recorded {frames} frames, {recorded} bytes, mic {device.MicRate:F1} KB/s");
