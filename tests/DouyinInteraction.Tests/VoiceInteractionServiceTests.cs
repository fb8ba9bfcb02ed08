/*
 * Drives a VoiceInteractionService built over a temporary settings store and fakes that record
 * what is played, recognised and sent. InitializeAsync saves one reply rule per reply mode and one
 * spoken command with a 30-second cooldown, then starts the service, so every test begins with a
 * listening service. Playback and recognition finish in the background, so the tests poll with
 * Until rather than asserting at once. DisposeAsync disposes the service before deleting the
 * directory that holds its settings and audio.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using DouyinInteraction.Core.Automation;
using DouyinInteraction.Core.Models;
using DouyinInteraction.Core.Replies;
using DouyinInteraction.Core.Voice;

namespace DouyinInteraction.Tests;

public sealed class VoiceInteractionServiceTests : IAsyncLifetime
{
    private const string Phrase = "介绍一下发货时间";
    private readonly string _dir = Directory.CreateTempSubdirectory("voice-service-").FullName;
    private readonly ConcurrentQueue<string> _log = new();
    private readonly RecordingPlayer _player = new();
    private readonly RecordingRecognizer _recognizer = new();
    private readonly RecordingSender _sender = new();
    private VoiceSettingsStore _store = null!;
    private VoiceInteractionService _voice = null!;

    public async Task InitializeAsync()
    {
        _store = new VoiceSettingsStore(_dir);
        await _store.SaveAsync(new VoiceSettings
        {
            ReplyEnabled = true,
            CommandsEnabled = true,
            Replies =
            [
                new("text", VoiceReplyMode.Text, ""),
                new("audio", VoiceReplyMode.Audio, "audio/a.wav"),
                new("both", VoiceReplyMode.TextAndAudio, "audio/b.wav")
            ],
            Commands = [new("shipping", "发货说明", [Phrase], "audio/c.wav", CooldownSeconds: 30)]
        });
        // _log.Enqueue is the service's log sink, which lets a test wait for a particular log
        // line.
        _voice = new VoiceInteractionService(_store, _player, _recognizer, new CharacterEncoder(), () => true, _log.Enqueue);
        await _voice.StartAsync(CancellationToken.None);
        Assert.Equal("监听中", _voice.Status);
    }

    public async Task DisposeAsync()
    {
        await _voice.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task RepliesGoOutAsTextAudioOrBothByTheirMode()
    {
        // A text-mode reply is sent as one comment made of the viewer's name and the reply text,
        // and plays nothing.
        Assert.True(await Deliver("text"));
        Assert.Equal(["@观众 答案"], _sender.Sent);
        Assert.Empty(_player.Played);

        Assert.True(await Deliver("audio"));
        // The clip path is compared after ResolveAudio, because the player receives resolved
        // paths, not the relative ones in the settings.
        await Until(() => _player.Played.Contains(_store.ResolveAudio("audio/a.wav")));
        // Audio mode sends no text: the only comment is still the one from the text rule.
        Assert.Single(_sender.Sent);

        Assert.True(await Deliver("both"));
        // TextAndAudio both sends a second comment and plays its clip.
        Assert.Equal(2, _sender.Sent.Count);
        await Until(() => _player.Played.Contains(_store.ResolveAudio("audio/b.wav")));
    }

    [Fact]
    public async Task RecognisedCommandPlaysOnceWithinItsCooldown()
    {
        // The spoken text differs from the command's example only by punctuation, yet it still
        // triggers the command.
        _recognizer.Say("介绍一下，发货时间！");
        // Recognition resumes once the clip has finished.
        await Until(() => _player.Played.Count == 1 && !_recognizer.Paused);
        Assert.Equal(_store.ResolveAudio("audio/c.wav"), _player.Played.Single());

        // The same phrase again falls inside the 30-second cooldown, so the log shows it was not
        // queued and no second clip plays.
        _recognizer.Say(Phrase);
        await Until(() => _log.Any(line => line.StartsWith("语音指令判定；入队=False")));
        Assert.Single(_player.Played);
    }

    [Fact]
    public async Task WithdrawnAuthorisationStopsPlaybackAndPausesRecognition()
    {
        // With Hold set, the clip keeps playing until its token is cancelled, so authorisation can
        // be withdrawn mid-playback.
        _player.Hold = true;
        Assert.True(await Deliver("audio"));
        await Until(() => _player.Played.Count == 1);

        _voice.SetAuthorization(false);
        // Withdrawing authorisation must cancel the running clip (counted in Cancelled), change
        // the status and pause recognition.
        await Until(() => _player.Cancelled == 1 && _voice.Status == "等待主程序授权，语音已暂停");
        Assert.True(_recognizer.Paused);
    }

    [Fact]
    public async Task CachedVectorsAndMatchesSurviveAReload()
    {
        // The first cache gets a null log sink and the reload gets one, so both forms are
        // exercised; the same directory and scope must be used to see the flushed entries.
        var cache = new VectorReplyCache(_dir, "scope", null);
        await cache.LoadAsync(CancellationToken.None);
        cache.PutVector("v", [0.6f, 0.8f]);
        cache.PutMatch("m", new(2, 0.9, "发货", "semantic"));
        await cache.FlushAsync(CancellationToken.None);

        var reloaded = new VectorReplyCache(_dir, "scope", _log.Enqueue);
        await reloaded.LoadAsync(CancellationToken.None);
        Assert.Equal([0.6f, 0.8f], reloaded.GetVector("v")!);
        Assert.Equal(new(2, 0.9, "发货", "semantic"), reloaded.GetMatch("m"));
    }

    /// <summary>
    /// RuleKey picks which saved reply rule, and so which mode, the delivery uses.
    /// </summary>
    private Task<bool> Deliver(string ruleKey) =>
        _voice.DeliverReplyAsync(new LiveComment("观众", "多久发货"), new ReplyMatch("答案", "发货", 1, "r", ["发货"], RuleKey: ruleKey), _sender, CancellationToken.None);

    private static async Task Until(Func<bool> condition)
    {
        // Polls up to 200 times, 25 ms apart (about 5 seconds), then asserts once more so a
        // timeout fails with the final value.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    /// <summary>
    /// Counts characters into 64 buckets, so equal texts give equal vectors.
    /// </summary>
    private sealed class CharacterEncoder : IReplyEncoder
    {
        public string ModelIdentity => "characters";
        public string Status => "ready";
        public Task InitializeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<float[]> EncodeAsync(string text, CancellationToken cancellationToken = default)
        {
            var vector = new float[64];
            // Each character adds one to bucket code % 64; for example 'A' (code 65) lands in
            // bucket 1.
            foreach (var c in text) vector[c % 64]++;
            return Task.FromResult(vector);
        }
    }

    private sealed class RecordingPlayer : IAudioPlayer
    {
        public ConcurrentQueue<string> Played { get; } = new();
        /// <summary>
        /// volatile because the test sets it while PlayAsync reads it on another thread.
        /// </summary>
        public volatile bool Hold;
        public int Cancelled;

        public Task PrepareAsync(string? outputDeviceId, float volume, IReadOnlyList<string> files, CancellationToken token) => Task.CompletedTask;
        /// <summary>
        /// Any probe through this player fails with NotSupportedException.
        /// </summary>
        public Task<AudioClipInfo> ProbeAsync(string path, CancellationToken token) => throw new NotSupportedException();

        /// <summary>
        /// Finishes at once, or with Hold runs until its token is cancelled.
        /// </summary>
        public async Task PlayAsync(string path, CancellationToken token)
        {
            Played.Enqueue(path);
            if (!Hold) return;
            // The exception is rethrown after counting, so the caller still sees the cancellation.
            try { await Task.Delay(Timeout.Infinite, token); }
            catch (OperationCanceledException) { Interlocked.Increment(ref Cancelled); throw; }
        }

        public ValueTask DisposeAsync() => default;
    }

    private sealed class RecordingRecognizer : IVoiceRecognizer
    {
        public event EventHandler<VoiceUtterance>? Recognized;
        /// <summary>
        /// The accessors store no handler, so this event can never fire.
        /// </summary>
        public event EventHandler<string>? Faulted { add { } remove { } }
        public volatile bool Paused;

        /// <summary>
        /// Raises Recognized synchronously on the caller's thread, stamped with the current
        /// Stopwatch timestamp.
        /// </summary>
        public void Say(string text) => Recognized?.Invoke(this, new(text, Stopwatch.GetTimestamp()));
        public Task StartAsync(string? inputDeviceId, CancellationToken token) => Task.CompletedTask;
        public void SetPaused(bool paused) => Paused = paused;
        public Task StopAsync() => Task.CompletedTask;
        public ValueTask DisposeAsync() => default;
    }

    private sealed class RecordingSender : ICommentSender
    {
        public List<string> Sent { get; } = [];
        public Task<bool> SendCommentAsync(string text, CancellationToken cancellationToken)
        {
            // Locked because sends may arrive from background work while other sends are in
            // progress.
            lock (Sent) Sent.Add(text);
            return Task.FromResult(true);
        }
    }
}
