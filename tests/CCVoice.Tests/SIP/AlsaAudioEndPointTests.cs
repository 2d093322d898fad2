using Alsa.Net.Entitys;
using CCVoice.Server.SIP;
using CCVoice.Tests.Alsa;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SIPSorcery.Net;

namespace CCVoice.Tests.SIP
{
    /// <summary>
    /// A call's card endpoint on the stand-in card: which endpoint owns the card from one call to the next, and
    /// the recording's mixer as the endpoint joins the two sides.
    /// </summary>
    [Collection("AlsaStub")]
    public sealed class AlsaAudioEndPointTests : IDisposable
    {
        readonly AlsaDeviceInfo card = new() { CardName = "Stub", AlsaDeviceName = AlsaStub.Pcm, AlsaMixerName = AlsaStub.Mixer, UsbID = "endpoint-test" };

        AlsaAudioEndPoint Open(string callId) => new(new AudioEncoder(), card, Uuid: callId);

        public void Dispose()
        {
            if (AlsaAudioEndPoint.AlsaSoundDeviceDic.TryRemove(card.UsbID, out var owner)) owner.CloseAudio();
        }

        [Fact]
        public async Task ThePreviousCallsMediaClosingAfterTheNextCallTookTheCardLeavesItTheCard()
        {
            var previous = Open("call-1");
            var next = Open("call-2");
            // the previous call's RTP closes afterwards: source, then sink
            await previous.CloseAudio();
            await previous.CloseAudioSink();
            Assert.Same(next, AlsaAudioEndPoint.AlsaSoundDeviceDic[card.UsbID]);
        }

        [Fact]
        public void ASideWithLessThanAFrameQueuedStaysInTheRecordingMixer()
        {
            var format = WaveFormat.CreateIeeeFloatWaveFormat(8000, 2);
            var mixer = new MixingSampleProvider(format);
            var caller = new AlsaWaveProvider(format, true);
            mixer.AddMixerInput(new Pcm16BitToSampleProvider(caller));
            var frame = new float[320];

            caller.AddData(Enumerable.Repeat((byte)0x10, 100).ToArray());
            Assert.Equal(frame.Length, mixer.Read(frame, 0, frame.Length));
            // the next 20 ms of the caller still reach the recording, on the left
            caller.AddData(Enumerable.Repeat((byte)0x10, 320).ToArray());
            Assert.Equal(frame.Length, mixer.Read(frame, 0, frame.Length));
            Assert.All(Enumerable.Range(0, 160), i => Assert.Equal((0x1010 * 1.2f) / 32768f, frame[2 * i], 3));
        }
    }
}
