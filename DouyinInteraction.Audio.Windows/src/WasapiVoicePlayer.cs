/*
 * Plays short voice clips through one shared-mode WASAPI output that keeps running behind a mixer.
 * PrepareAsync must run first: under the gate it decodes the first half second of every enabled
 * file into memory, then opens the device and starts the mixer. PlayAsync takes the same gate for
 * a whole clip, so clips play one at a time. It plays the cached head at once while a background
 * task decodes the rest of the file into a ring buffer. An unexpected stop of the current output
 * is stored, and it fails both the ongoing play and later ones.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using DouyinInteraction.Core.Voice;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace DouyinInteraction.Audio.Windows;

/// <summary>
/// Plays speech clips through one shared WASAPI output and mixer.
/// </summary>
public sealed class WasapiVoicePlayer : IAudioPlayer, IAsyncDisposable, IAudioPlaybackTelemetry
{
    /// <summary>
    /// Serves as both the per-file cache length in floats and the mixer sample rate. At 48 kHz
    /// stereo, 48,000 floats are 24,000 frames: half a second, or 192,000 bytes per file.
    /// </summary>
    private const int HeadSamples = 48_000;
    /// <summary>
    /// Cap on all cached heads together; with full 192,000-byte heads, the 350th file pushes the
    /// total past 67,108,864 bytes and preparation fails.
    /// </summary>
    private const long MaximumCacheBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Serializes PrepareAsync, PlayAsync and DisposeAsync; PlayAsync holds it until its clip ends,
    /// so a second call waits for the first.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keys ignore case, matching the Distinct call in PrepareAsync and the lookup in PlayAsync.
    /// </summary>
    private readonly Dictionary<string, float[]> _heads = new(StringComparer.OrdinalIgnoreCase);
    private readonly Action<string>? _diagnostic;

    public WasapiVoicePlayer(Action<string>? diagnostic = null)
    {
        _diagnostic = diagnostic;
    }

    /// <summary>
    /// Raised on a thread-pool thread with the Stopwatch timestamp taken when the output first read
    /// a non-empty block of the clip; handler exceptions are swallowed.
    /// </summary>
    public event EventHandler<long>? PlaybackStarted;

    private MMDevice? _device;
    private WasapiOut? _output;
    private MixingSampleProvider? _mixer;
    private float _volume;
    /// <summary>
    /// Set by the PlaybackStopped handler of the live output and cleared only by PrepareAsync, so
    /// once set every PlayAsync fails until the player is prepared again.
    /// </summary>
    private Exception? _deviceError;

    /// <summary>
    /// Opens the file on a thread-pool thread, requires one or two channels and returns its length;
    /// it takes no gate and touches no shared state.
    /// </summary>
    public Task<AudioClipInfo> ProbeAsync(string path, CancellationToken token)
    {
        return Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            using var reader = new AudioFileReader(path);
            if (reader.WaveFormat.Channels is < 1 or > 2)
            {
                throw new InvalidDataException("请选择单声道或双声道语音文件。");
            }
            return new AudioClipInfo(reader.TotalTime);
        }, token);
    }

    public async Task PrepareAsync(
        string? outputDeviceId,
        float volume,
        IReadOnlyList<string> files,
        CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Tears down any earlier output and cache first, so a repeated call replaces the
            // previous setup instead of adding to it.
            CloseOutput();
            _heads.Clear();
            _volume = Math.Clamp(volume, 0f, 1f);
            _deviceError = null;
            await Task.Run(() =>
            {
                long cachedBytes = 0;
                // Distinct uses the same comparer as the dictionary, so two spellings of one path
                // cannot make Add throw.
                foreach (var file in files.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    token.ThrowIfCancellationRequested();
                    using var reader = new AudioFileReader(file);
                    if (reader.TotalTime <= TimeSpan.Zero || reader.TotalTime > TimeSpan.FromMinutes(10))
                    {
                        throw new InvalidDataException("语音文件时长无效：" + Path.GetFileName(file));
                    }
                    var provider = ConvertFormat(reader);
                    var head = new float[HeadSamples];
                    int read = provider.Read(head, 0, head.Length);
                    // A file shorter than the head keeps only what was decoded; a 0.2 s stereo
                    // file caches 19,200 floats. PlayAsync uses this length to know how much of
                    // the file to skip.
                    Array.Resize(ref head, read);
                    cachedBytes += head.Length * sizeof(float);
                    if (cachedBytes > MaximumCacheBytes)
                    {
                        throw new InvalidDataException("启用的语音过多，预加载超过 64MB，请减少启用规则。");
                    }
                    _heads.Add(file, head);
                }

                token.ThrowIfCancellationRequested();
                _device = AudioDevices.Resolve(outputDeviceId, communications: false);
                // The mixer takes the 48 kHz stereo float format that ConvertFormat produces;
                // ReadFully makes it return silence when no clip is attached, so the output keeps
                // running between clips.
                _mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(HeadSamples, 2))
                {
                    ReadFully = true
                };
                _output = new WasapiOut(_device, AudioClientShareMode.Shared, true, 40);
                // The handler captures this instance so it can tell whether it still belongs to
                // the active output.
                var output = _output;
                output.PlaybackStopped += (_, e) =>
                {
                    // CloseOutput clears _output before stopping, so a deliberate stop fails this
                    // check and records no error.
                    if (ReferenceEquals(_output, output))
                    {
                        _deviceError = e.Exception ??
                            new IOException("音频输出已停止，请重新选择输出设备。");
                    }
                };
                output.Init(_mixer);
                _output.Play();
            }, token).ConfigureAwait(false);
        }
        catch
        {
            // A failed or cancelled preparation leaves no half-built output or partial cache;
            // PlayAsync then reports that the output is not ready.
            CloseOutput();
            _heads.Clear();
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task PlayAsync(string path, CancellationToken token)
    {
        _diagnostic?.Invoke("voice-player: waiting for player");
        await _gate.WaitAsync(token).ConfigureAwait(false);
        AudioFileReader? reader = null;
        CompletionProvider? playback = null;
        StreamingBuffer? streaming = null;
        try
        {
            if (_deviceError is not null)
            {
                throw new IOException("音频输出异常，请重新保存音频设备设置。", _deviceError);
            }
            if (_mixer is null || _output is null)
            {
                throw new InvalidOperationException("音频输出尚未准备好。");
            }
            // Only files passed to the last PrepareAsync can play.
            if (!_heads.TryGetValue(path, out var head))
            {
                throw new InvalidOperationException("该语音尚未预加载，请保存设置后重试。");
            }

            _diagnostic?.Invoke($"voice-player: cached-head={head.Length}");
            // A fresh reader is opened for each play; the head comes from memory while this reader
            // supplies the rest.
            reader = new AudioFileReader(path);
            _diagnostic?.Invoke("voice-player: opened reader");
            var format = ConvertFormat(reader);
            var discard = new float[Math.Min(head.Length, 8192)];
            // Skips exactly as many converted samples as the head holds, so the tail starts where
            // the head ends. A 48,000-float head takes five reads of 8,192 and one of 7,040; an
            // empty head skips the loop.
            int remaining = head.Length;
            while (remaining > 0)
            {
                token.ThrowIfCancellationRequested();
                int read = format.Read(discard, 0, Math.Min(discard.Length, remaining));
                if (read == 0) break;
                remaining -= read;
            }

            streaming = new StreamingBuffer(head, format, token);
            _diagnostic?.Invoke("voice-player: tail positioned; stream created");
            // The start callback runs on the audio thread inside the provider's lock, so it only
            // takes the timestamp and passes the event to the thread pool.
            playback = new CompletionProvider(streaming, _volume, () =>
            {
                var started = Stopwatch.GetTimestamp();
                var handler = PlaybackStarted;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { handler?.Invoke(this, started); }
                    catch { }
                });
            });
            _mixer.AddMixerInput(playback);
            _diagnostic?.Invoke("voice-player: mixer attached");
            // Cancellation settles Finished as cancelled, which ends the wait loop and makes the
            // final await throw.
            using var registration = token.Register(() => playback.Finished.TrySetCanceled(token));
            // Polls every 100 ms instead of awaiting Finished alone, so a device stop is noticed;
            // a stopped output no longer reads, and Finished might never complete.
            while (!playback.Finished.Task.IsCompleted)
            {
                await Task.WhenAny(playback.Finished.Task, Task.Delay(100, token)).ConfigureAwait(false);
                if (_deviceError is not null)
                {
                    throw new IOException("播放时音频设备已断开。", _deviceError);
                }
            }
            await playback.Finished.Task.ConfigureAwait(false);
            _diagnostic?.Invoke("voice-player: completed");
        }
        finally
        {
            if (playback is not null)
            {
                // The provider is detached and closed first, so the audio thread gets nothing more
                // from it. The feed then stops before its reader is disposed, and the gate is
                // released last.
                _mixer?.RemoveMixerInput(playback);
                playback.Close();
            }
            if (streaming is not null) await streaming.StopAsync().ConfigureAwait(false);
            _diagnostic?.Invoke("voice-player: stream stopped");
            reader?.Dispose();
            _gate.Release();
        }
    }

    /// <summary>
    /// Brings any file to the mixer format: mono is duplicated to stereo, other channel counts are
    /// rejected, and other rates are resampled to 48 kHz.
    /// </summary>
    private static ISampleProvider ConvertFormat(AudioFileReader reader)
    {
        ISampleProvider provider = reader;
        if (provider.WaveFormat.Channels == 1)
        {
            provider = new MonoToStereoSampleProvider(provider);
        }
        if (provider.WaveFormat.Channels != 2)
        {
            throw new InvalidDataException("语音文件只支持单声道或双声道。");
        }
        if (provider.WaveFormat.SampleRate != HeadSamples)
        {
            provider = new WdlResamplingSampleProvider(provider, HeadSamples);
        }
        return provider;
    }

    /// <summary>
    /// Clears _output before stopping it, so the PlaybackStopped handler ignores this stop.
    /// Dropping the mixer makes PlayAsync report that output is not ready until PrepareAsync runs
    /// again.
    /// </summary>
    private void CloseOutput()
    {
        var output = _output;
        _output = null;
        output?.Stop();
        output?.Dispose();
        _device?.Dispose();
        _device = null;
        _mixer = null;
    }

    /// <summary>
    /// Waits for the gate without a token, so it returns only after any playing clip ends; the gate
    /// stays usable and PrepareAsync can set the player up again.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            CloseOutput();
            _heads.Clear();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync()
    {
        await DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Refills a two-second ring from the tail on a background task, so file decoding never runs on
    /// the audio thread.
    /// </summary>
    private sealed class StreamingBuffer : ISampleProvider
    {
        private readonly BufferedWaveProvider _buffer;
        private readonly ISampleProvider _samples;
        private readonly CancellationTokenSource _stop;
        private readonly Task _feed;
        private volatile bool _completed;
        private Exception? _error;

        public WaveFormat WaveFormat => _samples.WaveFormat;

        public StreamingBuffer(float[] head, ISampleProvider tail, CancellationToken token)
        {
            _buffer = new BufferedWaveProvider(tail.WaveFormat)
            {
                BufferDuration = TimeSpan.FromSeconds(2),
                ReadFully = false
            };
            // The head goes into the ring before the feed starts, so it plays first; its 192,000
            // bytes fit in the two-second ring of 768,000 bytes.
            var headBytes = MemoryMarshal.AsBytes<float>(head.AsSpan()).ToArray();
            _buffer.AddSamples(headBytes, 0, headBytes.Length);
            _samples = _buffer.ToSampleProvider();
            // Linked so that either the caller's token or StopAsync ends the feed.
            _stop = CancellationTokenSource.CreateLinkedTokenSource(token);
            _feed = Task.Run(async () =>
            {
                try
                {
                    // A block of 4,800 frames is 0.1 s; in stereo that is 9,600 floats or 38,400
                    // bytes.
                    const int frames = 4800;
                    var block = new float[frames * tail.WaveFormat.Channels];
                    var bytes = new byte[block.Length * sizeof(float)];
                    while (true)
                    {
                        _stop.Token.ThrowIfCancellationRequested();
                        // Waits until a whole block fits, so AddSamples never overflows the ring.
                        while (_buffer.BufferedBytes + bytes.Length > _buffer.BufferLength)
                        {
                            await Task.Delay(10, _stop.Token).ConfigureAwait(false);
                        }
                        int read = tail.Read(block, 0, block.Length);
                        // End of file ends the feed; _completed is set in finally whether the feed
                        // ended, was cancelled or failed.
                        if (read == 0) break;
                        MemoryMarshal.AsBytes<float>(block.AsSpan(0, read)).CopyTo(bytes);
                        _buffer.AddSamples(bytes, 0, read * sizeof(float));
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { _error = ex; }
                finally { _completed = true; }
            });
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // A feed error is rethrown here, where CompletionProvider turns it into a faulted
            // Finished.
            if (_error is not null)
            {
                throw new IOException("语音解码失败。", _error);
            }
            int read = _samples.Read(buffer, offset, count);
            // The feed may add its last samples between the first read and setting _completed, so
            // a short read after completion is retried once before it counts as the end.
            if (read < count && _completed)
            {
                read += _samples.Read(buffer, offset + read, count - read);
            }
            if (read < count && !_completed)
            {
                // Pad a temporarily empty ring with silence so the shared-mode
                // engine never sees an underrun while the feed is still running.
                Array.Clear(buffer, offset + read, count - read);
                return count;
            }
            // A short count comes back only after the feed has completed, which is what signals
            // the clip's end to CompletionProvider.
            return read;
        }

        /// <summary>
        /// Cancels the feed and waits for it, so the tail reader is no longer in use when the
        /// caller disposes it.
        /// </summary>
        public async Task StopAsync()
        {
            await _stop.CancelAsync().ConfigureAwait(false);
            await _feed.ConfigureAwait(false);
            _stop.Dispose();
        }
    }

    /// <summary>
    /// Applies volume, reports the first non-empty read, settles Finished on a short read or an
    /// error, and yields nothing once closed.
    /// </summary>
    private sealed class CompletionProvider(ISampleProvider source, float volume, Action started) : ISampleProvider
    {
        private readonly ISampleProvider _source = source;
        private readonly float _volume = volume;
        /// <summary>
        /// Read runs on the audio thread and Close on the playing task; the lock makes Close take
        /// effect between reads.
        /// </summary>
        private readonly object _sync = new();
        private bool _closed;
        private bool _started;

        public WaveFormat WaveFormat => _source.WaveFormat;
        /// <summary>
        /// Asynchronous continuations keep code awaiting Finished off the audio thread and out of
        /// the lock.
        /// </summary>
        public TaskCompletionSource Finished { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        public void Close()
        {
            lock (_sync) _closed = true;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            lock (_sync)
            {
                if (_closed)
                {
                    // A closed provider yields nothing and leaves Finished untouched.
                    return 0;
                }
                try
                {
                    int read = _source.Read(buffer, offset, count);
                    if (read > 0 && !_started)
                    {
                        _started = true;
                        started();
                    }
                    for (int index = offset; index < offset + read; index++)
                    {
                        buffer[index] *= _volume;
                    }
                    // StreamingBuffer pads with silence while its feed runs, so a short read here
                    // means the clip has really ended.
                    if (read < count)
                    {
                        Finished.TrySetResult();
                    }
                    return read;
                }
                catch (Exception ex)
                {
                    // Errors end the clip instead of propagating into the mixer and output thread.
                    Finished.TrySetException(ex);
                    return 0;
                }
            }
        }
    }
}
