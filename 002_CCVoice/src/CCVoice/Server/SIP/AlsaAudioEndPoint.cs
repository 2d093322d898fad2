/*
 * Connects a USB sound card driven through ALSA to a SIPSorcery media session, acting as both its
 * audio source and its audio sink. Microphone buffers from the card are turned into 16-bit
 * samples, encoded and raised as RTP samples. Incoming RTP payloads are decoded and queued on the
 * card for playback. While a call recording runs, both directions are also copied into two
 * AlsaWaveProvider queues, mixed by a background task and encoded to MP3 in memory. A timer
 * watches the card's microphone and speaker rates and raises OnMediaInterrupted. Only one endpoint
 * can own a card, tracked in a static dictionary keyed by USB ID.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Alsa.Net;
using Alsa.Net.Entitys;
using CCVoice.Server.Entitys;
using CCVoice.Server.Tools;
using NAudio.Lame;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NewLife.Log;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace CCVoice.Server.SIP
{
    /// <summary>
    ///     呼叫中心项目音频媒体实施类
    /// </summary>
    public class AlsaAudioEndPoint : IAudioSource, IAudioSink
    {
        /// <summary>
        /// Call identifier used in log lines and as the key under which the finished MP3 is stored.
        /// </summary>
        public string uuid { get; set; }
        /// <summary>
        /// Maps a card's UsbID to the endpoint that currently holds it; entries are added by the
        /// constructor and removed by Close.
        /// </summary>
        public static ConcurrentDictionary<string, AlsaAudioEndPoint> AlsaSoundDeviceDic = new ConcurrentDictionary<string, AlsaAudioEndPoint>();
        /// <summary>
        /// Finished recordings: call uuid to MP3 bytes, written by the background task in
        /// StartRecord.
        /// </summary>
        public static ConcurrentDictionary<string, byte[]> RecordStreamDIC = new ConcurrentDictionary<string, byte[]>();
        public static readonly AudioSamplingRatesEnum DefaultAudioSourceSamplingRate = AudioSamplingRatesEnum.Rate8KHz;
        public static readonly AudioSamplingRatesEnum DefaultAudioPlaybackRate = AudioSamplingRatesEnum.Rate8KHz;
        /// <summary>
        /// Set once by StartRecord and not cleared in the shown code; while true, both the
        /// microphone and RTP paths also feed the recording queues.
        /// </summary>
        bool IsRecording = false;
        /// <summary>
        /// Used both as the RTP timestamp step per microphone buffer and as the pause between reads
        /// in the recording loop.
        /// </summary>
        const int AUDIO_SAMPLE_PERIOD_MILLISECONDS = 20;

        /// <summary>
        /// 32-bit float format at the recording sample rate with RecordChannels channels; the mixer
        /// and both recording queues use it, so their rate and channel count match.
        /// </summary>
        WaveFormat CurWF;

        TextFileLog DebugLog;
        AlsaDeviceInfo aDI;
        SoundDeviceSettings sDS;
        ISoundDevice alsaSoundDevice;
        /// <summary>
        /// Mixes the microphone and speaker queues into one float stream, which StartRecord
        /// converts back to 16-bit PCM for the MP3 writer.
        /// </summary>
        MixingSampleProvider MSP;
        /// <summary>
        /// Created by StartAudio and StartAudioSink respectively; both stay null until those
        /// methods run with a device present.
        /// </summary>
        AlsaWaveProvider MicWaveProvider;
        AlsaWaveProvider SpkWaveProvider;

        DebugInfo DI;

        /// <summary>
        /// Watchdog counters: raised on each tick with a low rate and lowered otherwise, with no
        /// floor at zero, so a long healthy stretch needs as many low ticks to reach the limit of
        /// 5.
        /// </summary>
        int MicRateLowCount = 0;
        int SpkRateLowCount = 0;
        /// <summary>
        /// Created disabled; StartAudio or StartAudioSink arms it, and CloseAudio, CloseAudioSink
        /// or Close stop it.
        /// </summary>
        System.Threading.Timer MediaWatchdog;
        public ISoundDevice AlsaSoundDevice { get { return alsaSoundDevice; } }
        public SoundDeviceSettings SDS { get { return sDS; } }
        public AlsaDeviceInfo ADI { get { return aDI; } }


        public event EncodedSampleDelegate OnAudioSourceEncodedSample;

#pragma warning disable CS0067
        [Obsolete("The audio source only generates encoded samples.")]
        public event RawAudioSampleDelegate OnAudioSourceRawSample;
#pragma warning restore CS0067
        public event SourceErrorDelegate OnAudioSourceError;

        public event SourceErrorDelegate OnAudioSinkError;
        /// <summary>
        /// 取消
        /// </summary>
        CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// Starts with an empty handler, so invoking it never finds null; raised by
        /// SetAudioSinkFormat before any playback rate change.
        /// </summary>
        public event Action<AlsaAudioEndPoint, AudioFormat> OnAudioFormatChanged = (a, c) => { };
        /// <summary>
        /// 1 mixes both directions into one channel; any other value makes the recording stereo,
        /// with the remote party on the left and the card's microphone on the right.
        /// </summary>
        int RecordChannels = 2;
        /// <summary>
        /// 音频编码器
        /// </summary>
        private IAudioEncoder _audioEncoder;
        private MediaFormatManager<AudioFormat> _audioFormatManager;
        private bool _disableSink;
        /// <summary>
        /// Set once by the constructor; a disabled side gets no volume setup or event subscription,
        /// and ToMediaEndPoints reports it as null.
        /// </summary>
        private bool _disableSource;
        protected bool _isAudioSourceStarted;
        protected bool _isAudioSinkStarted;
        protected bool _isAudioSourcePaused;
        protected bool _isAudioSinkPaused;
        /// <summary>
        /// Separate closed flags for source and sink: each Close method runs teardown only on its
        /// first call, and a closed flag makes the matching data path return early.
        /// </summary>
        protected bool _isAudioSourceClosed;
        protected bool _isAudioSinkClosed;

        /// <summary>
        /// 呼叫中心项目的AlsaAudioEndPoint专用构造方法
        /// </summary>
        /// <param name="audioEncoder">音频编码器</param>
        /// <param name="audioDevice">呼叫中心项目的音频设备实体类</param>
        /// <param name="disableSource">禁用源</param>
        /// <param name="disableSink">禁用接收器</param>
        /// <param name="DI">呼叫中心项目的服务调试和分析模型</param>
        /// <param name="Uuid">通话Uuid</param>
        /// <param name="RecordChannels">录音声道格式：1=单声道，2=双声道</param>
        public AlsaAudioEndPoint(IAudioEncoder audioEncoder, AlsaDeviceInfo audioDevice, bool disableSource = false, bool disableSink = false, DebugInfo DI = null, string Uuid = null, int RecordChannels = 2)
        {
            // The encoder's supported formats become the negotiable formats; the selected one
            // later drives both encoding and decoding.
            _audioFormatManager = new MediaFormatManager<AudioFormat>(audioEncoder.SupportedFormats);
            _audioEncoder = audioEncoder;
            _disableSource = disableSource;
            _disableSink = disableSink;
            this.DI = DI;
            this.RecordChannels = RecordChannels;//声道初始化

            uuid = Uuid;
            //设备信息初始化
            aDI = audioDevice;

            #region 音频设备初始化
            // The card is opened mono in both directions; stereo appears only in the recording mix
            // built from the mono streams.
            sDS = new SoundDeviceSettings()//配置初始化
            {
                PlaybackDeviceName = ADI.AlsaDeviceName,
                RecordingDeviceName = ADI.AlsaDeviceName,
                MixerDeviceName = ADI.AlsaMixerName,
                PlayChannels = 1,
                RecordingChannels = 1,
            };

            #region 调试初始化
            // Without debug info no debug log exists, and every DebugLog?.Info call in this class
            // does nothing.
            if (DI != null)
            {
                try
                {
                    //创建声卡调试日志
                    DebugLog = TextFileLog.CreateFile(DI.FilePath);
                    DebugLog.Level = NewLife.Log.LogLevel.All;
                    DebugLog?.Info($@"调试文件：{DI.FilePath}");
                    //输出基础信息
                    DebugLog?.Info($@"调试文件：{DI.StartInfo}");
                }
                catch (Exception e)
                {
                    Global.Logger.Error($@"{DI.FilePath} 调试文件创建失败 " + e.Message);
                }
            }
            #endregion

            Global.Logger.Warn($"{uuid} {aDI.CardName} Create 媒体创建开始");

            // The device is created before the ownership check, so the earlier endpoint's Close
            // runs while this new device already exists.
            alsaSoundDevice = AlsaDeviceBuilder.Create(SDS, uuid);//创建设备

            // Only one endpoint may own a USB card at a time. An earlier endpoint that still holds
            // its device (also one cancelled because the card went offline) is closed first,
            // because Close removes its entry under the same key and frees the device.
            if (AlsaSoundDeviceDic.ContainsKey(ADI.UsbID))
            {
                Global.Logger.Warn($"{uuid} {aDI.CardName} Create 关闭上一次媒体开始");

                if (AlsaSoundDeviceDic[ADI.UsbID].AlsaSoundDevice != null)
                {
                    AlsaSoundDeviceDic[ADI.UsbID].Close();
                }
                Global.Logger.Warn($"{uuid} {aDI.CardName} Create 关闭上一次媒体结束");
            }
            // TryAdd does not overwrite: the earlier entry has been removed by its Close above.
            AlsaSoundDeviceDic.TryAdd(ADI.UsbID, this);//记录当前声卡内存

            // Shared cancellation makes this fire at most once: after Close or an earlier offline
            // event has cancelled, it raises nothing; code 3 marks the card going offline.
            AlsaSoundDevice.OnDeviceNotFound += (device) =>
            {
                if (cts.IsCancellationRequested == false)
                {
                    cts.Cancel();
                    Global.Logger.Error($"{uuid} {aDI.CardName} 检测到设备已离线");
                    OnMediaInterrupted?.Invoke(3, "声卡已离线");
                }
            };//当查找不到设备时的回调函数

            //初始化录音混音器
            CurWF = WaveFormat.CreateIeeeFloatWaveFormat((int)sDS.RecordingSampleRate, RecordChannels);
            // The mixer gets its inputs later, one from StartAudio and one from StartAudioSink,
            // each wrapped so 16-bit bytes are read as float samples.
            MSP = new MixingSampleProvider(CurWF);
            #endregion

            #region  音频输出初始化
            // A failure to set playback volume is logged and reported as the sink device being
            // unplugged; construction still continues.
            if (!_disableSink)
            {
                try
                {
                    AlsaSoundDevice.PlaybackVolume = ADI.PlaybackVolume;
                    Global.Logger.Warn($"{uuid} {aDI.CardName} Create 打开扬声器");
                }
                catch (Exception e)
                {
                    Global.Logger.Error("音频输出设备 " + ADI.CardName + " 未插入." + e.Message);
                    OnAudioSinkError?.Invoke("音频输出设备 " + ADI.CardName + " 未插入." + e.Message);
                }
            }
            #endregion
            #region  音频输入初始化
            // If setting the recording volume throws, the next line never runs, so no microphone
            // data would reach this endpoint.
            if (!_disableSource)
            {
                try
                {
                    AlsaSoundDevice.RecordingVolume = ADI.RecordingVolume;
                    AlsaSoundDevice.OnDataAvailable += LocalAudioSampleAvailable;
                    Global.Logger.Warn($"{uuid} {aDI.CardName} Create 订阅麦克风事件");
                }
                catch (Exception e)
                {
                    Global.Logger.Error("音频输入设备 " + ADI.CardName + " 未插入." + e.Message);
                    OnAudioSourceError?.Invoke("音频输入设备 " + ADI.CardName + " 未插入." + e.Message);
                }
            }
            #endregion

            // Each tick logs both rates and updates the low-rate counters. When the microphone
            // counter reaches 5, the timer is stopped and disposed and interruption code 1 is
            // raised; otherwise code -1 is raised on every tick. A speaker counter at 5 is only
            // logged. Any exception in the tick disposes the timer and ends monitoring.
            MediaWatchdog = new System.Threading.Timer((o) =>
            {

                // Below 15.5 only a warning is written; a rate below 12 counts toward
                // interruption.
                if (alsaSoundDevice?.MicRate < 15.5)
                {
                    Global.Logger.Warn($@"{uuid} {aDI.CardName} Media -> MIC:{alsaSoundDevice?.MicRate}KB/s,SPK:{alsaSoundDevice?.SpkRate}KB/s");
                }

                DebugLog?.Info($@"媒体检测中: {aDI.CardName} MIC:{alsaSoundDevice?.MicRate}KB/s,SPK:{alsaSoundDevice?.SpkRate}KB/s");

                try
                {
                    if (alsaSoundDevice?.MicRate < 12)
                    {
                        MicRateLowCount++;
                    }
                    else
                    {
                        MicRateLowCount--;
                    }

                    if (alsaSoundDevice?.SpkRate < 12)
                    {
                        SpkRateLowCount++;
                    }
                    else
                    {
                        SpkRateLowCount--;
                    }

                    // Example: five straight low ticks from zero give 1, 2, 3, 4, 5 and fire at
                    // the fifth, about 2 + 4 × 1.5 = 8 s after the timer was armed.
                    if (MicRateLowCount >= 5)
                    {
                        DebugLog?.Info($"设备侧媒体中断");
                        // Stopping the timer before raising the event keeps another tick from
                        // firing while handlers run.
                        MediaWatchdog?.Change(-1, -1);
                        OnMediaInterrupted?.Invoke(1, "设备侧媒体中断");
                        MediaWatchdog?.Dispose();
                    }
                    else
                    {
                        OnMediaInterrupted?.Invoke(-1, "正常媒体");
                    }

                    if (SpkRateLowCount >= 5)
                    {
                        DebugLog?.Info($"软电话侧媒体中断");
                    }


                }
                catch (Exception e)
                {
                    try
                    {
                        MediaWatchdog?.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                    DebugLog?.Info($"媒体中断检测已退出");
                    Global.Logger.Error($"媒体中断检测已退出 " + e.ToString());
                }

            }, null, -1, 1500);
        }

        public void RestrictFormats(Func<AudioFormat, bool> filter)
        {
            _audioFormatManager.RestrictFormats(filter);
        }


        public List<AudioFormat> GetAudioSourceFormats()
        {
            return _audioFormatManager.GetSourceFormats();
        }

        public void SetAudioSourceFormat(AudioFormat audioFormat)
        {
            _audioFormatManager.SetSelectedFormat(audioFormat);
        }

        /// <summary>
        /// Sink formats come from the same manager list as the source formats, so both sides offer
        /// identical formats.
        /// </summary>
        public List<AudioFormat> GetAudioSinkFormats()
        {
            return _audioFormatManager.GetSourceFormats();
        }

        /// <summary>
        /// Codes raised in this class: -1 normal on each healthy watchdog tick, 1 for device-side
        /// media interruption, 3 for the card going offline.
        /// </summary>
        public event MediaInterruptedDelegate OnMediaInterrupted = (a, c) => { };

        public bool HasEncodedAudioSubscribers()
        {
            return OnAudioSourceEncodedSample != null;
        }



        public bool IsAudioSourcePaused()
        {
            return _isAudioSourcePaused;
        }

        public bool IsAudioSinkPaused()
        {
            return _isAudioSinkPaused;
        }


        public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample)
        {
        }


        /// <summary>
        /// Both source and sink setters write the same selected format, so the last call decides
        /// the codec for sending and receiving.
        /// </summary>
        public void SetAudioSinkFormat(AudioFormat audioFormat)
        {
            _audioFormatManager.SetSelectedFormat(audioFormat);

            OnAudioFormatChanged?.Invoke(this, audioFormat);

            // Playback is restarted only when the sink is enabled and the selected format's clock
            // rate differs from the current play rate.
            if (!_disableSink && SDS.PlaySampleRate != _audioFormatManager.SelectedFormat.ClockRate)
            {
                Global.Logger.Debug($@"Windows 音频端点将播放速率从 {SDS.PlaySampleRate} 调整为 {_audioFormatManager.SelectedFormat.ClockRate}.");
                try
                {
                    if (AlsaSoundDevice != null)
                    {
                        Global.Logger.Warn($"{uuid} {aDI.CardName} SetAudioSinkFormat 编码速率调整开始");
                        // Playback is closed first and the settings object passed to
                        // AlsaDeviceBuilder.Create is updated before StartPlay reopens it with the
                        // shared token; failures go to OnAudioSinkError.
                        AlsaSoundDevice.ClosePlayback();
                        SDS.PlaySampleRate = (uint)_audioFormatManager.SelectedFormat.ClockRate;//设置设备
                        SDS.PlayChannels = (ushort)_audioFormatManager.SelectedFormat.ChannelCount;
                        AlsaSoundDevice.StartPlay(cts.Token);//打开扬声器
                        Global.Logger.Warn($"{uuid} {aDI.CardName} SetAudioSinkFormat 编码速率调整结束");
                    }
                }
                catch (Exception e)
                {
                    OnAudioSinkError?.Invoke($"音频输出播放速率调整失败." + e.Message);
                }
            }
        }

        /// <summary>
        /// A disabled side is reported as null so the session does not use it.
        /// </summary>
        public MediaEndPoints ToMediaEndPoints()
        {
            return new MediaEndPoints
            {
                AudioSource = _disableSource ? null : this,
                AudioSink = _disableSink ? null : this,
            };
        }

        #region 音频设备管理
        /// <summary>
        /// Arms the watchdog on every call, with a first tick after 2 s and then every 1.5 s. Only
        /// the first call opens the microphone and adds its queue to the mixer; with no device it
        /// just logs.
        /// </summary>
        public Task StartAudio()
        {
            MediaWatchdog?.Change(2000, 1500);
            if (!_isAudioSourceStarted)
            {
                _isAudioSourceStarted = true;

                if (AlsaSoundDevice != null)
                {
                    Global.Logger.Debug($"{uuid} {aDI.CardName} StartAudio 开始打开麦克风");
                    AlsaSoundDevice.StartRecord(cts.Token);//打开麦克风
                    // For stereo the microphone queue places its samples on the right channel; for
                    // mono it passes bytes through unchanged.
                    MicWaveProvider = new AlsaWaveProvider(CurWF, RecordChannels != 1 ? false : null);
                    MSP?.AddMixerInput(new Pcm16BitToSampleProvider(MicWaveProvider));
                    Global.Logger.Warn($"{uuid} {aDI.CardName} StartAudio 结束打开麦克风");
                    DebugLog?.Info("麦克风开始录音");
                }
                else
                {
                    DebugLog?.Info("麦克风开启失败");
                }
            }
            return Task.CompletedTask;
        }


        /// <summary>
        /// Stops the watchdog, then runs the shared teardown once; the sink side has its own flag
        /// and also calls Close, which returns at once once the device is gone.
        /// </summary>
        public Task CloseAudio()
        {

            MediaWatchdog?.Change(-1, -1);
            if (!_isAudioSourceClosed)
            {
                _isAudioSourceClosed = true;
                //将声卡与RTP会话解耦
                Global.Logger.Debug($"{uuid} {aDI.CardName} CloseAudio");
                Close();
            }

            // The debug log is disposed on every call, even if the endpoint was already closed.
            // Later DebugLog?.Info calls then go to a disposed log.
            DebugLog?.Dispose();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Pausing mutes the card's recording rather than stopping it, so the device and its data
        /// event keep running.
        /// </summary>
        public Task PauseAudio()
        {
            _isAudioSourcePaused = true;
            AlsaSoundDevice.RecordingMute = true;
            return Task.CompletedTask;
        }

        public Task ResumeAudio()
        {
            _isAudioSourcePaused = false;
            AlsaSoundDevice.RecordingMute = false;
            return Task.CompletedTask;
        }



        /// <summary>
        /// 收到声卡送出的麦克风数据处理
        /// </summary>
        /// <param name="device"></param>
        /// <param name="buffer"></param>
        private void LocalAudioSampleAvailable(ISoundDevice device, byte[] buffer)
        {
            //设备侧音频录音
            if (IsRecording) MicWaveProvider.AddData(buffer);

            // Recording copies are taken before this check, so the recording still gets microphone
            // data after the source is closed.
            if (_isAudioSourceClosed) return;
            DebugLog?.Info($"●收到麦克风{buffer.Length}byte数据");
            //RTP侧音频发送
            try
            {
                // Reads the buffer as little-endian 16-bit samples: one sample per even byte
                // index, taken from bytes i*2 and i*2+1. Example: a 320-byte buffer yields 160
                // samples. Any exception here or in encoding is caught and only logged.
                short[] sample = buffer.Where((x, i) => i % 2 == 0).Select((y, i) => BitConverter.ToInt16(buffer, i * 2)).ToArray();
                byte[] encodedSample = _audioEncoder.EncodeAudio(sample, _audioFormatManager.SelectedFormat);
                // The RTP timestamp advances by clock-rate/1000 × 20 per buffer; at an 8000 Hz RTP
                // clock that is 8 × 20 = 160, whatever the buffer's real length.
                OnAudioSourceEncodedSample?.Invoke((uint)(_audioFormatManager.SelectedFormat.RtpClockRate / 1000) * AUDIO_SAMPLE_PERIOD_MILLISECONDS, encodedSample);
                DebugLog?.Info($"★已发送{encodedSample.Length}byte被叫声音数据");
            }
            catch (Exception)
            {
                DebugLog?.Info($"★麦克风声音数据发送失败");
            }
        }
        #endregion

        #region RTP请求处理
        /// <summary>
        /// Raw PCM goes straight to the card; unlike GotAudioRtp, nothing here is added to the
        /// recording.
        /// </summary>
        public void GotAudioSample(byte[] pcmSample)
        {
            if (_isAudioSinkClosed) return;
            if (AlsaSoundDevice != null)
            {
                AlsaSoundDevice.AddSamples(pcmSample);
            }
        }

        /// <summary>
        /// payloadID is not checked: every payload is decoded with the currently selected format.
        /// </summary>
        public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload)
        {
            if (_isAudioSinkClosed) return;
            DebugLog?.Info($"◆已收到{payload.Length}byte主叫声音数据");
            if (AlsaSoundDevice != null && _audioEncoder != null)
            {
                var samples = _audioEncoder.DecodeAudio(payload, _audioFormatManager.SelectedFormat);
                // Each decoded sample becomes two bytes in machine byte order, the same PCM layout
                // that is queued for playback and for the recording.
                var pcm = samples.SelectMany(x => BitConverter.GetBytes(x)).ToArray();
                if (IsRecording) SpkWaveProvider.AddData(pcm);
                AlsaSoundDevice?.AddSamples(pcm);
                DebugLog?.Info($"◆已播放{pcm.Length}byte主叫声音数据");
            }
        }
        #endregion

        #region 扬声器管理
        /// <summary>
        /// Pausing only mutes playback; GotAudioRtp does not read the pause flag, so decoded audio
        /// is still queued and recorded.
        /// </summary>
        public Task PauseAudioSink()
        {
            _isAudioSinkPaused = true;
            AlsaSoundDevice.PlaybackMute = true;
            return Task.CompletedTask;
        }

        public Task ResumeAudioSink()
        {
            _isAudioSinkPaused = false;
            AlsaSoundDevice.PlaybackMute = false;
            return Task.CompletedTask;
        }

        public Task StartAudioSink()
        {
            // Arms the watchdog like StartAudio does; the first of the two calls to run opens
            // playback and adds the speaker queue to the mixer.
            MediaWatchdog?.Change(2000, 1500);
            if (!_isAudioSinkStarted)
            {
                _isAudioSinkStarted = true;

                if (AlsaSoundDevice != null)
                {
                    Global.Logger.Debug($"{uuid} {aDI.CardName} StartAudioSink 开始打开扬声器");
                    AlsaSoundDevice.StartPlay(cts.Token);//打开扬声器
                    // For stereo the remote party's audio goes to the left channel, with a gain
                    // applied in AlsaWaveProvider.
                    SpkWaveProvider = new AlsaWaveProvider(CurWF, RecordChannels != 1 ? true : null);

                    MSP?.AddMixerInput(new Pcm16BitToSampleProvider(SpkWaveProvider));
                    Global.Logger.Warn($"{uuid} {aDI.CardName} StartAudioSink 结束打开扬声器");
                    DebugLog?.Info("扬声器开始播放");
                }
                else
                {
                    DebugLog?.Info("扬声器打开失败");
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Always updates uuid, which is the key the MP3 is stored under. Only the first call
        /// starts the background recorder, which runs until the shared token is cancelled or the
        /// speaker queue stays empty for 500 passes in a row.
        /// </summary>
        public void StartRecord(string Uuid)
        {
            uuid = Uuid;
            if (IsRecording) return;
            IsRecording = true;
            Task.Run(() =>
            {
                // The MP3 is built in memory; this stream's bytes are stored once the writer is
                // closed.
                MemoryStream ms = new MemoryStream();

                // The writer's input format is 16-bit PCM at the recording rate with
                // RecordChannels channels, matching what SampleToWaveProvider16 produces from the
                // float mixer.
                LameMP3FileWriter mp3Writer = new LameMP3FileWriter(
                    ms,
                    new WaveFormat(
                    (int)sDS.RecordingSampleRate,
                    sDS.RecordingBitsPerSample,
                    RecordChannels),
                    LAMEPreset.ABR_16,
                    null);
                try
                {
                    if (MSP != null)
                    {
                        var stw = new SampleToWaveProvider16(MSP);
                        // 320 bytes per channel per pass. Example in stereo: 640 bytes = 320
                        // floats from the mixer = 640 bytes read from each queue = 320 mono bytes,
                        // or 160 samples, taken from each.
                        byte[] buffer = new byte[320 * RecordChannels];
                        int i = 0;
                        // A short pause so the queues hold some data before the first read.
                        Thread.Sleep(100);
                        // With both queues attached, reads come back full because the queues pad
                        // with silence, so each pass sleeps 20 ms. That makes 500 passes without
                        // speaker data about 10 s plus processing time before the loop ends.
                        while (cts.IsCancellationRequested == false && i < 500)
                        {
                            // SpkWaveProvider is set by StartAudioSink. If recording starts before
                            // that, this throws: the failure is logged, and the finally block saves
                            // whatever has been encoded so far.
                            if (SpkWaveProvider.Length == 0)
                            {
                                i++;
                            }
                            else
                            {
                                i = 0;
                            }

                            int read = stw.Read(buffer, 0, buffer.Length);
                            if (read > 0)
                            {
                                mp3Writer.Write(buffer, 0, read);
                                Thread.Sleep(AUDIO_SAMPLE_PERIOD_MILLISECONDS);
                            }
                            else
                            {
                                Thread.Sleep(5);
                            }
                        }

                        // After the main loop ends, mixing continues only while both queues still
                        // hold bytes, so leftover audio on one side alone is dropped.
                        while (MicWaveProvider.Length > 0 && SpkWaveProvider.Length > 0)
                        {
                            int read = stw.Read(buffer, 0, buffer.Length);
                            if (read > 0)
                            {
                                mp3Writer.Write(buffer, 0, read);

                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Global.Logger.Error($"{uuid} {aDI.CardName} 录音失败 " + e.Message);
                }

                finally
                {
                    // Runs after success or failure, so a partial recording is still stored;
                    // TryAdd keeps an existing entry for the same uuid and does not replace it.
                    mp3Writer.Flush();
                    mp3Writer.Close();
                    mp3Writer.Dispose();
                    // ToArray still returns the contents of a MemoryStream that has been closed.
                    RecordStreamDIC.TryAdd(uuid, ms.ToArray());

                    ms.Close();
                    ms.Dispose();
                }
            });
        }

        /// <summary>
        /// Counterpart of CloseAudio for the sink flag; the debug log is disposed here on every
        /// call as well.
        /// </summary>
        public Task CloseAudioSink()
        {

            MediaWatchdog?.Change(-1, -1);
            if (!_isAudioSinkClosed)
            {
                _isAudioSinkClosed = true;
                Global.Logger.Debug($"{uuid} {aDI.CardName} CloseAudioSink");
                Close();
            }
            DebugLog?.Dispose();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Close may be called from several places: CloseAudio, CloseAudioSink, and a new endpoint
        /// taking over the card. The lock on the shared dictionary keeps teardowns of different
        /// endpoints from running at the same time; the first one frees the device, and later calls
        /// find it gone and do nothing.
        /// </summary>
        private void Close()
        {
            // Stopping and disposing the timer comes first so no watchdog tick runs during the
            // teardown.
            try
            {
                MediaWatchdog?.Change(-1, -1);
                MediaWatchdog?.Dispose();
                MediaWatchdog = null;
            }
            catch (Exception)
            {
            }
            if (AlsaSoundDevice != null)//如果声卡设备未释放，执行释放
            {
                lock (AlsaSoundDeviceDic)
                {
                    // Checked again inside the lock, because another thread may have freed the
                    // device between the outer check and taking the lock.
                    if (AlsaSoundDevice == null) return;
                    AlsaSoundDevice.OnDataAvailable -= LocalAudioSampleAvailable;
                    // Cancelling the shared token ends the recording loop and the token-bound play
                    // and record work, and stops the offline callback from raising anything later.
                    cts.Cancel();
                    // Gives token-bound work a short time to stop before playback and recording
                    // are closed.
                    Thread.Sleep(200);
                    Global.Logger.Debug($"{uuid} {aDI.CardName} 开始关闭声卡");
                    try
                    {
                        Global.Logger.Debug($"{uuid} {aDI.CardName} 关闭声卡->扬声器");
                        AlsaSoundDevice.ClosePlayback();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        Global.Logger.Debug($"{uuid} {aDI.CardName} 关闭声卡->麦克风");
                        AlsaSoundDevice.CloseRecord();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        Global.Logger.Debug($"{uuid} {aDI.CardName} 关闭声卡->Dispose");
                        AlsaSoundDevice.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                    // This removes the entry by UsbID whichever endpoint holds it, so it must run
                    // only after this endpoint's own device is freed, and only once.
                    AlsaSoundDeviceDic.Remove(ADI.UsbID);
                    alsaSoundDevice = null;
                    Global.Logger.Warn($"{uuid} {aDI.CardName} 结束关闭声卡");
                }
            }
        }
        #endregion
    }


    /// <summary>
    /// Byte queue feeding one side of the recording mix. AddData appends bytes from any thread, and
    /// Read hands them to the mixer either unchanged (IsLeft null) or spread onto one channel of a
    /// stereo frame. Read always reports the full count and pads with silence, so the mixer never
    /// drops this input.
    /// </summary>
    public class AlsaWaveProvider : IWaveProvider
    {
        private WaveFormat waveFormat;
        public int Length
        {
            get
            {
                // Counts queued bytes, not samples; StartRecord uses it to tell when the remote
                // side has stopped sending.
                return DataBuff.Count;
            }
        }
        public WaveFormat WaveFormat
        {
            get
            {
                return waveFormat;
            }
        }

        ConcurrentQueue<byte> DataBuff = new ConcurrentQueue<byte>();
        /// <summary>
        /// null means pass bytes through unchanged; true puts samples on the left channel, false on
        /// the right.
        /// </summary>
        bool? IsLeft;
        public AlsaWaveProvider(WaveFormat WaveFormat, bool? IsLeft)
        {
            this.waveFormat = WaveFormat;
            this.IsLeft = IsLeft;
        }

        /// <summary>
        /// Bytes are queued one at a time, so a buffer added during a Read can be split between two
        /// reads.
        /// </summary>
        public void AddData(byte[] data)
        {
            if (data == null) return;
            foreach (var d in data)
            {
                DataBuff.Enqueue(d);
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            int result = 0;
            // An empty queue gives a full buffer of silence and still returns count.
            if (DataBuff.Count > 0)
            {
                if (IsLeft.HasValue)
                {
                    // The output is stereo 16-bit, so only half the requested byte count is taken
                    // from the mono queue. Example: count 640 takes up to 320 bytes, which are 160
                    // samples.
                    int sampleCount = count / 2;
                    byte[] sampleBuff = new byte[sampleCount];
                    WaveBuffer sampleWaveBuff = new WaveBuffer(sampleBuff);
                    WaveBuffer bytesWaveBuff = new WaveBuffer(buffer);
                    // result is incremented once more than the number of bytes dequeued, both when
                    // the loop runs to its end and when the queue runs dry, so result - 1 is the
                    // number of bytes taken.
                    while (result++ < sampleCount)
                    {
                        if (DataBuff.TryDequeue(out byte B) == false) break;
                        sampleBuff[result - 1] = B;
                    }


                    // Converts bytes taken into whole 16-bit samples; an odd trailing byte is not
                    // written out.
                    int len = (result - 1) / 2;

                    int point = 0;
                    for (int i = 0; i < len; i++)
                    {
                        var s = sampleWaveBuff.ShortBuffer[i];
                        // The channel is picked by IsLeft: true puts the sample on the left and
                        // silences the right, false does the reverse. The left side is also scaled
                        // by 1.2, clamped to the 16-bit range.
                        bytesWaveBuff.ShortBuffer[point++] = IsLeft.Value ? (short)Math.Clamp(s * 1.2f, short.MinValue, short.MaxValue) : (short)0;
                        bytesWaveBuff.ShortBuffer[point++] = IsLeft.Value ? (short)0 : s;
                    }
                    // Each mono sample becomes 4 output bytes. When the queue runs short the rest
                    // is silence, since a short read would make the mixer drop this input.
                    Array.Clear(buffer, len * 4, count - len * 4);
                    return count;
                }
                else
                {
                    // Mono pass-through: copies up to count bytes, and the same result - 1 rule
                    // gives the number copied.
                    while (result++ < count)
                    {
                        if (DataBuff.TryDequeue(out byte B) == false) break;
                        buffer[result - 1] = B;
                    }
                    // The rest of the buffer is silenced so the full count can be returned.
                    Array.Clear(buffer, result - 1, count - (result - 1));
                    return count;
                }


            }
            else
            {
                Array.Clear(buffer, 0, count);
                return count;
            }
        }
    }
}
