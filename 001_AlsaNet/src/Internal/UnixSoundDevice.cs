/*
 * Drives one sound card through libasound. StartPlay and StartRecord each open a PCM and hand it
 * to a background thread that owns it; when the loop ends, that thread drops and closes it. Audio
 * reaches the playback thread through a blocking queue filled by AddSamples, and leaves the
 * recording thread as 20 ms buffers raised through OnDataAvailable. ClosePlayback and CloseRecord
 * cancel a loop's linked token and wait briefly for its thread. Volume and mute open a fresh
 * simple mixer on every read or write, and two rate meters count the bytes moved in the last
 * second.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using NewLife.Log;
using static Alsa.Net.Internal.InteropAlsa;

namespace Alsa.Net.Internal
{
    /// <summary>
    ///     基于 libasound 的声卡设备：播放与录音各用一个线程，音量/静音走简单混音器
    /// </summary>
    unsafe class UnixSoundDevice : ISoundDevice
    {
        const int EIO = 5, ENODEV = 19, ENOENT = 2, EBADFD = 77;
        /// <summary>
        /// Passed to snd_pcm_set_params as the wanted latency: 100 ms.
        /// </summary>
        const uint LatencyUs = 100000;

        /// <summary>
        /// One running loop: its thread and the source whose cancellation stops it.
        /// </summary>
        sealed record Loop(Thread Thread, CancellationTokenSource Cts);

        readonly SoundDeviceSettings settings;
        readonly string uuid;
        /// <summary>
        /// Serialises the two Start methods so two callers cannot both see no live thread and open
        /// the same PCM twice.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Unbounded, so AddSamples never blocks; the playback thread takes from it, and
        /// ClosePlayback empties it.
        /// </summary>
        readonly BlockingCollection<byte[]> playQueue = new BlockingCollection<byte[]>();
        readonly RateMeter spk = new RateMeter(), mic = new RateMeter();
        Loop playLoop, recordLoop;

        public event Action<ISoundDevice, byte[]> OnDataAvailable;
        public event Action<ISoundDevice> OnDeviceNotFound;

        public UnixSoundDevice(SoundDeviceSettings settings, string uuid)
        {
            this.settings = settings;
            this.uuid = uuid;
        }

        public double MicRate => mic.Value;
        public double SpkRate => spk.Value;

        #region 播放
        public void StartPlay(CancellationToken cancellationToken)
        {
            lock (gate)
            {
                // 已在播放则忽略（端点可能先因格式协商打开过）
                if (playLoop?.Thread.IsAlive == true) return;
                // The format is fixed at S16_LE, so one interleaved frame is two bytes per
                // channel: 2 bytes mono, 4 stereo.
                var frameBytes = settings.PlayChannels * 2;
                playLoop = Start("play", settings.PlaybackDeviceName, SND_PCM_STREAM_PLAYBACK, settings.PlayChannels, settings.PlaySampleRate,
                    cancellationToken, (pcm, token) => PlayLoop(pcm, frameBytes, token));
            }
        }

        public void AddSamples(byte[] data)
        {
            // 扬声器未打开时没有地方可播，丢弃
            if (data != null && playLoop?.Thread.IsAlive == true) playQueue.Add(data);
        }

        public void ClosePlayback()
        {
            Stop(ref playLoop);
            // The queue is emptied after the thread has stopped, so leftover samples do not play
            // when StartPlay runs again.
            while (playQueue.TryTake(out _)) { }
        }

        void PlayLoop(IntPtr pcm, int frameBytes, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // 队列空时等待（不写静音）：声卡欠载后由 snd_pcm_recover 重新准备
                if (!playQueue.TryTake(out var data, 100)) continue;
                fixed (byte* p = data)
                {
                    for (int done = 0; data.Length - done >= frameBytes && !token.IsCancellationRequested;)
                    {
                        // Asks for every whole frame left; the card may take fewer, and done
                        // advances by what it took. Example: 320 bytes mono is 160 frames; if 100
                        // are written, the next call starts at byte 200 with 60 frames. A tail
                        // shorter than one frame is skipped.
                        var n = snd_pcm_writei(pcm, p + done, (nuint)((data.Length - done) / frameBytes));
                        if (n < 0)
                        {
                            // When recovery fails the loop returns, and the thread's finally drops
                            // and closes the PCM.
                            if (!Recover(pcm, (int)n, "snd_pcm_writei")) return;
                            continue;
                        }
                        done += (int)n * frameBytes;
                        // Only bytes the card accepted count toward SpkRate.
                        spk.Add((int)n * frameBytes);
                    }
                }
            }
        }
        #endregion

        #region 录音
        public void StartRecord(CancellationToken cancellationToken)
        {
            lock (gate)
            {
                if (recordLoop?.Thread.IsAlive == true) return;
                var frameBytes = settings.RecordingChannels * 2;
                // rate / 50 frames per read make 20 ms: at 8000 Hz that is 160 frames, or 320
                // bytes mono.
                var rate = settings.RecordingSampleRate;
                recordLoop = Start("record", settings.RecordingDeviceName, SND_PCM_STREAM_CAPTURE, settings.RecordingChannels, rate,
                    cancellationToken, (pcm, token) => RecordLoop(pcm, frameBytes, (int)rate / 50, token));
            }
        }

        public void CloseRecord() => Stop(ref recordLoop);

        void RecordLoop(IntPtr pcm, int frameBytes, int frames, CancellationToken token)
        {
            // One buffer is reused for every read; listeners get a clone each time, so they may
            // keep it.
            var buffer = new byte[frames * frameBytes];
            var clock = Stopwatch.StartNew();
            long sent = 0;
            while (!token.IsCancellationRequested)
            {
                int got = 0;
                fixed (byte* p = buffer)
                {
                    while (got < frames && !token.IsCancellationRequested)
                    {
                        // A read may return fewer frames than asked; the pointer advances by the
                        // whole frames received until the 20 ms buffer is full.
                        var n = snd_pcm_readi(pcm, p + got * frameBytes, (nuint)(frames - got));
                        if (n < 0)
                        {
                            if (!Recover(pcm, (int)n, "snd_pcm_readi")) return;
                            continue;
                        }
                        got += (int)n;
                    }
                }
                // Only cancellation leaves the buffer short, and such a partial buffer is not
                // raised.
                if (got < frames) return;
                mic.Add(buffer.Length);
                // Handlers run on this thread, so a slow handler delays the next read.
                OnDataAvailable?.Invoke(this, (byte[])buffer.Clone());
                // 没有实时节拍的设备（如 null 从设备）会读得比实时快：按每帧 20ms 对齐时钟
                var ahead = ++sent * 20 - clock.ElapsedMilliseconds;
                // Example: after the 3rd buffer with 45 ms elapsed, ahead is 60 - 45 = 15 ms of
                // sleep. When reads already take their 20 ms, ahead stays at or below zero and the
                // loop does not sleep.
                if (ahead > 0) Thread.Sleep((int)ahead);
            }
        }
        #endregion

        #region 循环线程
        Loop Start(string what, string name, int stream, ushort channels, uint rate, CancellationToken cancellationToken, Action<IntPtr, CancellationToken> body)
        {
            // Throws at once if the PCM cannot be opened, before any thread exists.
            Check(snd_pcm_open(out var pcm, name, stream, 0), $"snd_pcm_open {name}");
            var err = snd_pcm_set_params(pcm, SND_PCM_FORMAT_S16_LE, SND_PCM_ACCESS_RW_INTERLEAVED, channels, rate, 1, LatencyUs);
            if (err < 0)
            {
                snd_pcm_close(pcm);
                Check(err, $"snd_pcm_set_params {name} {channels}ch {rate}Hz");
            }
            // Linked, so either the caller's token or Stop ends the loop; the thread disposes this
            // source when it finishes.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var thread = new Thread(() =>
            {
                // Exceptions from the loop are logged and not rethrown, so a failing loop just
                // ends its thread.
                try { body(pcm, cts.Token); }
                catch (Exception e) { XTrace.WriteException(e); }
                finally
                {
                    snd_pcm_drop(pcm);
                    snd_pcm_close(pcm);
                    cts.Dispose();
                }
            })
            { IsBackground = true, Name = $"alsa-{what} {uuid}" };
            thread.Start();
            return new Loop(thread, cts);
        }

        static void Stop(ref Loop loop)
        {
            // Exchange takes the loop and clears the field in one step, so only one concurrent
            // caller stops it and later calls return early.
            var l = Interlocked.Exchange(ref loop, null);
            if (l == null) return;
            // The thread may already have ended and disposed the source; that case is ignored.
            try { l.Cts.Cancel(); } catch (ObjectDisposedException) { }
            // 事件处理里调用 Close 时就在循环线程上，不能等自己
            if (l.Thread != Thread.CurrentThread) l.Thread.Join(2000);
        }

        /// <summary>欠载/超限等可恢复错误返回 true；声卡已不在时触发 OnDeviceNotFound，循环随即结束</summary>
        bool Recover(IntPtr pcm, int err, string what)
        {
            // Recovery is silent, and success is judged by snd_pcm_recover's result, while the log
            // shows the original error.
            var r = snd_pcm_recover(pcm, err, 1);
            if (r >= 0) return true;
            XTrace.WriteLine($"{uuid} {what}: {StrError(err)}");
            // Only no-device, I/O and bad-state codes count as a vanished card; other failures end
            // the loop without the event.
            if (r == -ENODEV || r == -EIO || r == -EBADFD) OnDeviceNotFound?.Invoke(this);
            return false;
        }
        #endregion

        #region 混音器
        public long PlaybackVolume { get => Volume(false, null); set => Volume(false, value); }
        public long RecordingVolume { get => Volume(true, null); set => Volume(true, value); }
        /// <summary>
        /// A switch value of 0 means muted, so setting Mute true writes 0, and Mute reads true when
        /// the switch is 0.
        /// </summary>
        public bool PlaybackMute { get => Switch(false, null) == 0; set => Switch(false, value ? 0 : 1); }
        public bool RecordingMute { get => Switch(true, null) == 0; set => Switch(true, value ? 0 : 1); }

        /// <summary>音量以 0-100 表示，对应元素音量范围；percent 为 null 时读取</summary>
        long Volume(bool capture, long? percent) => Mixer(capture ? snd_mixer_selem_has_capture_volume : snd_mixer_selem_has_playback_volume, e =>
        {
            nint min, max, v;
            Check(capture ? snd_mixer_selem_get_capture_volume_range(e, out min, out max) : snd_mixer_selem_get_playback_volume_range(e, out min, out max), "volume range");
            if (percent.HasValue)
            {
                // Clamps to 0-100 and maps linearly onto the element's range. Example: with range
                // 0-31 and 80, (31 * 80) / 100 = 2480 / 100 = 24 by integer division.
                v = (nint)(min + (max - min) * Math.Clamp(percent.Value, 0, 100) / 100);
                Check(capture ? snd_mixer_selem_set_capture_volume_all(e, v) : snd_mixer_selem_set_playback_volume_all(e, v), "set volume");
                // Returns the percent as requested, before clamping, not the value the card now
                // holds.
                return percent.Value;
            }
            Check(capture ? snd_mixer_selem_get_capture_volume(e, 0, out v) : snd_mixer_selem_get_playback_volume(e, 0, out v), "get volume");
            // Reads channel 0 only. Example: 24 in range 0-31 reads back as round(77.4) = 77, so a
            // set 80 can read back lower. An element with min equal to max reads as 100.
            return max == min ? 100 : (long)Math.Round((double)(v - min) * 100 / (max - min));
        });

        /// <summary>开关 1=打开 0=静音；on 为 null 时读取</summary>
        int Switch(bool capture, int? on) => Mixer(capture ? snd_mixer_selem_has_capture_switch : snd_mixer_selem_has_playback_switch, e =>
        {
            if (on.HasValue)
            {
                Check(capture ? snd_mixer_selem_set_capture_switch_all(e, on.Value) : snd_mixer_selem_set_playback_switch_all(e, on.Value), "set switch");
                return on.Value;
            }
            Check(capture ? snd_mixer_selem_get_capture_switch(e, 0, out var v) : snd_mixer_selem_get_playback_switch(e, 0, out v), "get switch");
            return v;
        });

        /// <summary>打开 MixerDeviceName 的简单混音器，对第一个符合 has 的元素执行 use</summary>
        T Mixer<T>(Func<IntPtr, int> has, Func<IntPtr, T> use)
        {
            var name = settings.MixerDeviceName;
            Check(snd_mixer_open(out var mixer, 0), "snd_mixer_open");
            // The mixer handle is closed in finally, also when attach, load or the element
            // callback throws.
            try
            {
                Check(snd_mixer_attach(mixer, name), $"snd_mixer_attach {name}");
                Check(snd_mixer_selem_register(mixer, IntPtr.Zero, IntPtr.Zero), $"snd_mixer_selem_register {name}");
                Check(snd_mixer_load(mixer), $"snd_mixer_load {name}");
                for (var e = snd_mixer_first_elem(mixer); e != IntPtr.Zero; e = snd_mixer_elem_next(e))
                    if (has(e) != 0) return use(e);
                // Reached only when no element has the wanted capability; the error code is
                // -ENOENT.
                throw new AlsaDeviceException(-ENOENT, $"{name}: no mixer element");
            }
            finally
            {
                snd_mixer_close(mixer);
            }
        }
        #endregion

        public void Dispose()
        {
            // Both return at once when their loop was never started; playback also has its queue
            // emptied.
            ClosePlayback();
            CloseRecord();
        }

        /// <summary>最近一秒的数据量（KB/s）</summary>
        sealed class RateMeter
        {
            readonly Queue<(long Tick, int Bytes)> moved = new Queue<(long Tick, int Bytes)>();
            long sum;

            /// <summary>
            /// Each Add records its time and size, then drops the entries more than a second old.
            /// </summary>
            public void Add(int n) { lock (moved) { moved.Enqueue((Environment.TickCount64, n)); sum += n; Trim(); } }
            /// <summary>
            /// Value trims as well, so the rate falls to 0 a second after traffic stops, even with
            /// no new Add.
            /// </summary>
            public double Value { get { lock (moved) { Trim(); return sum / 1024.0; } } }

            void Trim()
            {
                // Entries at or before now minus 1000 ms leave the sum. Example: 50 buffers of 320
                // bytes in the last second give 16000 / 1024 = 15.625 KB/s.
                var from = Environment.TickCount64 - 1000;
                while (moved.Count > 0 && moved.Peek().Tick <= from) sum -= moved.Dequeue().Bytes;
            }
        }
    }
}
