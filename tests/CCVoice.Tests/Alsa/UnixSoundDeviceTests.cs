/*
 * Runs the real ALSA device code from AlsaDeviceBuilder against the test card that AlsaStub sets
 * up, and checks what reaches and leaves the card's files. Played samples must land byte for byte
 * in the playback file, while capture-file bytes must come back through OnDataAvailable as
 * 320-byte frames at real-time pace. A failing write must raise OnDeviceNotFound just once, and an
 * unknown PCM or mixer name must throw AlsaDeviceException with a negative code. All tests share
 * the files in AlsaStub.Dir, which is why the class sits in the "AlsaStub" collection.
 */
using Alsa.Net;
using Alsa.Net.Internal;
using Xunit;

namespace CCVoice.Tests.Alsa
{
    /// <summary>The real device code on the stand-in card; one class, so its tests never share the card files at once.</summary>
    [Collection("AlsaStub")]
    public class UnixSoundDeviceTests
    {
        /// <summary>
        /// Builds one device with playback, recording and the mixer all on the test card, mono each
        /// way.
        /// </summary>
        static ISoundDevice Create() => AlsaDeviceBuilder.Create(new SoundDeviceSettings
        {
            PlaybackDeviceName = AlsaStub.Pcm,
            RecordingDeviceName = AlsaStub.Pcm,
            MixerDeviceName = AlsaStub.Mixer,
            PlayChannels = 1,
            RecordingChannels = 1,
        }, "test");

        [Fact]
        public void PlayedSamplesReachTheCard()
        {
            // Five 320-byte frames with byte i of frame f set to (byte)(f*7+i), so every frame has
            // a different pattern and a dropped or reordered frame fails the last comparison. For
            // example, frame 1 starts 7, 8, 9 and wraps to 0 at index 249.
            var frames = Enumerable.Range(0, 5).Select(f => Enumerable.Range(0, 320).Select(i => (byte)(f * 7 + i)).ToArray()).ToArray();
            using var cts = new CancellationTokenSource();
            using (var device = Create())
            {
                // The endpoint starts the speaker twice (format negotiation, then StartAudioSink): one PCM only.
                device.StartPlay(cts.Token);
                device.StartPlay(cts.Token);
                foreach (var f in frames) device.AddSamples(f);
                // SpkRate is compared in units of 1024 bytes, so this waits until at least 5*320 =
                // 1600 bytes are counted (1600/1024 ≈ 1.56). It gives up after 5 s and fails the
                // assert.
                Assert.True(SpinWait.SpinUntil(() => device.SpkRate * 1024 >= 5 * 320, 5000));
                device.ClosePlayback();
            }
            // The using block has closed and disposed the device, so the file is read only after
            // playback has ended.
            Assert.Equal(frames.SelectMany(f => f).ToArray(), File.ReadAllBytes(AlsaStub.PlaybackFile));
        }

        [Fact]
        public void RecordedFramesAre20msOfTheCardsBytesAtRealTime()
        {
            // 80 frames of seeded random bytes; the test checks only the first 75, so some capture
            // is still unread when done is set.
            var capture = new byte[320 * 80];
            new Random(1).NextBytes(capture);
            File.WriteAllBytes(AlsaStub.CaptureFile, capture);
            var got = new List<byte[]>();
            double micRate = 0;
            using var done = new ManualResetEventSlim();
            using var cts = new CancellationTokenSource();
            using var device = Create();
            device.OnDataAvailable += (d, data) =>
            {
                lock (got)
                {
                    got.Add(data);
                    // The callback runs off the test thread, hence the lock. MicRate is read at
                    // the 75th frame, and frames after it still go into got until CloseRecord.
                    if (got.Count == 75) { micRate = d.MicRate; done.Set(); }
                }
            };
            var clock = System.Diagnostics.Stopwatch.StartNew();
            device.StartRecord(cts.Token);
            Assert.True(done.Wait(5000));
            var elapsed = clock.ElapsedMilliseconds;
            device.CloseRecord();

            lock (got)
            {
                Assert.All(got, f => Assert.Equal(320, f.Length)); // 160 frames of 8 kHz mono S16_LE
                Assert.Equal(capture.Take(320 * 75), got.Take(75).SelectMany(f => f));
            }
            // The stand-in has no clock of its own: the loop must still hand out one frame per 20 ms,
            // i.e. 50 frames (15.6 KB/s) a second, as the endpoint's watchdog expects.
            Assert.True(elapsed >= 74 * 20, $"75 frames in {elapsed} ms");
            // 50 frames of 320 bytes a second is 16000 B/s, about 15.6 KB/s, so MicRate must fall
            // between 10 and 18.
            Assert.InRange(micRate, 10, 18);
        }

        [Fact]
        public void CardFailingMidPlaybackRaisesOnDeviceNotFoundOnce()
        {
            // The stand-in's file plugin turns a failed write of its file into -EIO, as a pulled USB card does.
            File.CreateSymbolicLink(AlsaStub.PlaybackFile, "/dev/full");
            try
            {
                // The event may fire from the playback thread, so the count is raised with
                // Interlocked and read with Volatile.
                var raised = 0;
                using var cts = new CancellationTokenSource();
                using var device = Create();
                device.OnDeviceNotFound += d => Interlocked.Increment(ref raised);
                device.StartPlay(cts.Token);
                for (var i = 0; i < 20; i++) device.AddSamples(new byte[320]);
                Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref raised) > 0, 5000));
                // Twenty more frames go in after the failure; raising the event again for any of
                // them would make the count 2 or more.
                for (var i = 0; i < 20; i++) device.AddSamples(new byte[320]);
                device.ClosePlayback();
                Assert.Equal(1, raised);
            }
            finally
            {
                // This removes the link, not /dev/full, so later tests write a regular playback
                // file again.
                File.Delete(AlsaStub.PlaybackFile);
            }
        }

        [Fact]
        public void OpeningAMissingPcmThrowsAlsaDeviceException()
        {
            // Creating the device must not throw; the missing PCM is only noticed when StartRecord
            // opens it.
            using var device = AlsaDeviceBuilder.Create(new SoundDeviceSettings { RecordingDeviceName = "ccvoice_no_such_pcm", RecordingChannels = 1 }, "test");
            var e = Assert.Throws<AlsaDeviceException>(() => device.StartRecord(CancellationToken.None));
            Assert.True(e.ErrorCode < 0);
        }

        [Fact]
        public void MixerSetsAndReadsVolumeInPercentAndMuteAndAMissingMixerThrows()
        {
            using var device = Create();
            device.PlaybackVolume = 40;
            device.RecordingMute = true;
            Assert.Equal((40L, true, false), (device.PlaybackVolume, device.RecordingMute, device.PlaybackMute));
            // Puts the shared test card's mixer back to full volume and unmuted for the tests that
            // follow.
            device.PlaybackVolume = 100;
            device.RecordingMute = false;

            using var missing = AlsaDeviceBuilder.Create(new SoundDeviceSettings { MixerDeviceName = "ccvoice_no_such_mixer" }, "test");
            // As with the PCM, the missing mixer is only noticed at the first volume set, not when
            // the device is created.
            var e = Assert.Throws<AlsaDeviceException>(() => missing.PlaybackVolume = 80);
            Assert.True(e.ErrorCode < 0);
        }
    }
}
