using System.Diagnostics;
using System.Runtime.Versioning;
using System.Speech.AudioFormat;
using System.Speech.Recognition;
using DouyinInteraction.Core.Voice;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace DouyinInteraction.Audio.Windows;

/// <summary>
/// Listens on one microphone with WASAPI and recognises only the enabled commands' example
/// phrases with the local System.Speech engine (zh-CN when installed, else the default one).
/// Audio is converted to 16 kHz 16-bit mono before it reaches the engine. Results are dropped
/// while paused, and a capture or engine failure raises Faulted.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SpeechVoiceRecognizer(Action<string>? diagnostic = null) : IVoiceRecognizer
{
    private const int SampleRate = 16_000;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string[] _phrases = [];
    private volatile Session? _session;
    private volatile bool _paused;

    public event EventHandler<VoiceUtterance>? Recognized;
    public event EventHandler<string>? Faulted;

    /// <summary>
    /// Takes effect at the next StartAsync. Only enabled commands count; blank and repeated
    /// phrases are skipped.
    /// </summary>
    public void SetCommands(IReadOnlyList<VoiceCommandRule> commands, string dataDirectory) =>
        _phrases = commands.Where(c => c.Enabled).SelectMany(c => c.Examples).Select(p => p.Trim())
            .Where(p => p.Length > 0).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// While paused, results are dropped and silence is fed in place of the microphone, so the
    /// engine never hears the clip being played.
    /// </summary>
    public void SetPaused(bool paused) => _paused = paused;

    /// <summary>
    /// Stops any earlier session first, then opens the device (the default communications
    /// microphone when the id is empty or gone) and starts continuous recognition.
    /// </summary>
    public async Task StartAsync(string? inputDeviceId, CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await CloseAsync().ConfigureAwait(false);
            var phrases = _phrases;
            if (phrases.Length == 0) throw new InvalidOperationException("没有启用的语音指令说法。");
            await Task.Run(() => Open(inputDeviceId, phrases), token).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await CloseAsync().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    private void Open(string? inputDeviceId, string[] phrases)
    {
        var info = SpeechRecognitionEngine.InstalledRecognizers()
            .FirstOrDefault(r => r.Culture.Name.Equals("zh-CN", StringComparison.OrdinalIgnoreCase));
        var session = new Session();
        try
        {
            session.Engine = info is null ? new SpeechRecognitionEngine() : new SpeechRecognitionEngine(info);
            var culture = session.Engine.RecognizerInfo.Culture;
            // The grammar's culture must equal the recognizer's, or LoadGrammar refuses it.
            session.Engine.LoadGrammar(new Grammar(new GrammarBuilder(new Choices(phrases)) { Culture = culture }));
            session.Engine.SetInputToAudioStream(session.Stream, new SpeechAudioFormatInfo(SampleRate, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
            session.Engine.SpeechRecognized += (_, e) =>
            {
                var endedAt = Stopwatch.GetTimestamp();
                if (_paused || !ReferenceEquals(_session, session)) return;
                Recognized?.Invoke(this, new VoiceUtterance(e.Result.Text, endedAt));
            };
            session.Engine.RecognizeCompleted += (_, e) =>
            {
                if (e.Error is not null && ReferenceEquals(_session, session)) Faulted?.Invoke(this, "语音识别已停止：" + e.Error.Message);
            };

            session.Device = AudioDevices.Resolve(inputDeviceId, communications: true);
            session.Capture = new WasapiCapture(session.Device);
            var format = session.Capture.WaveFormat;
            var captured = new BufferedWaveProvider(format) { ReadFully = false, DiscardOnBufferOverflow = true };
            var converted = new WdlResamplingSampleProvider(ToMono(captured.ToSampleProvider()), SampleRate).ToWaveProvider16();
            // 0.1 s of 16 kHz 16-bit mono.
            var block = new byte[SampleRate / 10 * 2];
            session.Capture.DataAvailable += (_, e) =>
            {
                captured.AddSamples(e.Buffer, 0, e.BytesRecorded);
                int read;
                while ((read = converted.Read(block, 0, block.Length)) > 0)
                {
                    if (_paused) Array.Clear(block, 0, read);
                    session.Stream.Write(block, 0, read);
                }
            };
            session.Capture.RecordingStopped += (_, e) =>
            {
                if (e.Exception is not null && ReferenceEquals(_session, session)) Faulted?.Invoke(this, "麦克风采集失败：" + e.Exception.Message);
            };
            // Set before starting, so a failure at the very start is already reported as Faulted.
            _session = session;
            session.Engine.RecognizeAsync(RecognizeMode.Multiple);
            session.Capture.StartRecording();
            diagnostic?.Invoke($"voice-recognizer: engine={culture.Name}; capture={format.SampleRate}Hz/{format.BitsPerSample}bit/{format.Channels}ch; phrases={phrases.Length}");
        }
        catch
        {
            _session = null;
            session.Close();
            throw;
        }
    }

    /// <summary>
    /// Mono input passes through, stereo is averaged, and wider layouts keep their first channel.
    /// </summary>
    private static ISampleProvider ToMono(ISampleProvider source) => source.WaveFormat.Channels switch
    {
        1 => source,
        2 => source.ToMono(),
        _ => new MultiplexingSampleProvider([source], 1)
    };

    private async Task CloseAsync()
    {
        var session = _session;
        // Cleared first, so the handlers of the closing session raise nothing more.
        _session = null;
        if (session is null) return;
        await Task.Run(session.Close).ConfigureAwait(false);
        diagnostic?.Invoke("voice-recognizer: stopped");
    }

    private sealed class Session
    {
        public BlockingAudioStream Stream { get; } = new();
        public SpeechRecognitionEngine? Engine { get; set; }
        public MMDevice? Device { get; set; }
        public WasapiCapture? Capture { get; set; }

        /// <summary>
        /// Capture stops first (Dispose waits for its thread), then the stream ends so the
        /// engine's blocked read returns, and only then is the engine disposed.
        /// </summary>
        public void Close()
        {
            Capture?.StopRecording();
            Capture?.Dispose();
            Engine?.RecognizeAsyncCancel();
            Stream.Complete();
            Engine?.Dispose();
            Device?.Dispose();
        }
    }

    /// <summary>
    /// Endless PCM stream between the capture thread and the engine. Read blocks until it can
    /// fill the whole request, because the engine takes a short read as the end of its input; it
    /// returns short only after Complete.
    /// </summary>
    private sealed class BlockingAudioStream : Stream
    {
        private readonly object _sync = new();
        private readonly Queue<byte[]> _chunks = new();
        private byte[]? _current;
        private int _offset;
        private long _position;
        private bool _completed;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        // The engine's stream wrapper reads Length once; a negative value tells it there is no end
        // position to clamp reads to.
        public override long Length => -1;
        // The engine seeks to learn its position, so seeking reports the bytes read and moves
        // nothing.
        public override long Position { get => _position; set { } }
        public override long Seek(long offset, SeekOrigin origin) => _position;
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Flush() { }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count == 0) return;
            lock (_sync)
            {
                if (_completed) return;
                _chunks.Enqueue(buffer.AsSpan(offset, count).ToArray());
                Monitor.PulseAll(_sync);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var done = 0;
            lock (_sync)
            {
                while (done < count)
                {
                    if (_current is null || _offset == _current.Length)
                    {
                        if (_chunks.TryDequeue(out var next)) { _current = next; _offset = 0; }
                        else if (_completed) break;
                        else Monitor.Wait(_sync);
                        continue;
                    }
                    var take = Math.Min(count - done, _current.Length - _offset);
                    Buffer.BlockCopy(_current, _offset, buffer, offset + done, take);
                    _offset += take;
                    done += take;
                }
                _position += done;
            }
            return done;
        }

        public void Complete()
        {
            lock (_sync) { _completed = true; Monitor.PulseAll(_sync); }
        }
    }
}
