/*
 * Coordinates voice playback and spoken-command recognition within a single session. StartAsync
 * loads settings, prepares the player with every audio file that enabled reply bindings and
 * commands reference, builds a playback queue and, when commands are enabled, starts the matcher
 * and recognizer. Replies reach the queue through DeliverReplyAsync, while recognized utterances
 * arrive through OnRecognized, are matched and then enqueued as command playback. The queue
 * reports playback through OnPlayingChanged, which pauses recognition while audio plays and bumps
 * a revision counter so matches begun before playback are dropped. StartAsync, StopAsync and
 * StopCoreAsync run under one lifecycle semaphore, and every status change passes through
 * SetStatus.
 */
using System.Diagnostics;
using DouyinInteraction.Core.Automation;
using DouyinInteraction.Core.Models;
using DouyinInteraction.Core.Replies;

namespace DouyinInteraction.Core.Voice;

public sealed class VoiceInteractionService : IAsyncDisposable
{
    private readonly IAudioPlayer _player;
    private readonly IVoiceRecognizer _recognizer;
    private readonly VoiceCommandMatcher _matcher;
    private readonly Func<bool> _canPlay;
    private readonly Action<string> _log;
    /// <summary>
    /// Serializes StartAsync and StopAsync so only one start or stop sequence runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Admits one recognized utterance at a time; StopCoreAsync waits on it so an in-flight match
    /// finishes before the session source is disposed.
    /// </summary>
    private readonly SemaphoreSlim _recognitionGate = new(1, 1);
    /// <summary>
    /// Linked to the caller's start token; cancelling it cancels preparation, matching and the
    /// queue's play check.
    /// </summary>
    private CancellationTokenSource? _session;
    private VoicePlaybackQueue? _queue;
    private VoiceSettings _settings = new();
    private volatile bool _ready;
    private volatile bool _listening;
    private volatile bool _playingAudio;
    private volatile bool _authorizationPaused;
    /// <summary>
    /// Incremented on each playback change and on stop; OnRecognized compares it before and after
    /// matching to discard stale results.
    /// </summary>
    private int _listenRevision;
    /// <summary>
    /// While null, StartAsync does not filter reply bindings by rule key.
    /// </summary>
    private IReadOnlySet<string>? _replyKeys;
    /// <summary>
    /// Stopwatch timestamp of the last logged miss; starting at zero, the first miss is always
    /// logged, then at most one every ten seconds.
    /// </summary>
    private long _lastUnmatchedAt;
    public VoiceSettingsStore Store { get; }
    public event EventHandler<string>? StatusChanged;
    public string Status { get; private set; } = "语音未启用";
    public IAudioPlayer AudioPlayer => _player;

    public async Task LoadSettingsAsync(CancellationToken token)
        => _settings = await Store.LoadAsync(token).ConfigureAwait(false);
    public void SetReplyRules(IEnumerable<ReplyRule> rules)
        => _replyKeys = rules.Select(VoiceRuleKey.For).ToHashSet(StringComparer.Ordinal);

    public VoiceInteractionService(VoiceSettingsStore store, IAudioPlayer player, IVoiceRecognizer recognizer, IReplyEncoder encoder, Func<bool> canPlay, Action<string> log)
    {
        Store = store;
        _player = player;
        _recognizer = recognizer;
        _matcher = new(encoder);
        _canPlay = canPlay;
        _log = log;
        recognizer.Recognized += OnRecognized;
        recognizer.Faulted += OnRecognizerFaulted;
    }

    public async Task StartAsync(CancellationToken token)
    {
        await _lifecycle.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Any previous session is torn down first, so calling StartAsync again restarts with
            // freshly loaded settings.
            await StopCoreAsync().ConfigureAwait(false);
            _settings = await Store.LoadAsync(token).ConfigureAwait(false);
            if (!_settings.ReplyEnabled && !_settings.CommandsEnabled)
            {
                SetStatus("语音未启用");
                return;
            }
            _session = CancellationTokenSource.CreateLinkedTokenSource(token);
            var sessionToken = _session.Token;
            _authorizationPaused = !_canPlay();
            _log($"语音配置：回复={_settings.ReplyEnabled}；场控={_settings.CommandsEnabled}；启用指令={_settings.Commands.Count(c => c.Enabled)}；音量={_settings.Volume:F2}。");
            SetStatus("语音准备中");
            var replyFiles = _settings.ReplyEnabled
                ? _settings.Replies.Where(r => r.Mode != VoiceReplyMode.Text && (_replyKeys is null || _replyKeys.Contains(r.RuleKey))).Select(r => r.AudioFile)
                : [];
            var commandFiles = _settings.CommandsEnabled ? _settings.Commands.Where(r => r.Enabled).Select(r => r.AudioFile) : [];
            // Text-mode bindings contribute no file, and duplicates are removed before resolving,
            // so a file shared by a reply and a command is prepared once.
            var resolved = replyFiles.Concat(commandFiles).Distinct().Select(Store.ResolveAudio).ToArray();
            if (resolved.Length == 0)
            {
                SetStatus("尚无启用的语音规则");
                return;
            }
            await _player.PrepareAsync(_settings.OutputDeviceId, _settings.Volume, resolved, sessionToken).ConfigureAwait(false);
            sessionToken.ThrowIfCancellationRequested();
            // The queue's play check also fails once the session is cancelled, so requests left
            // over after a stop do not play.
            _queue = new VoicePlaybackQueue(_player, () => _canPlay() && !sessionToken.IsCancellationRequested, _log, OnPlayingChanged, sessionToken);
            _ready = true;
            if (_settings.CommandsEnabled && _settings.Commands.Any(c => c.Enabled))
            {
                try
                {
                    await _matcher.InitializeAsync(_settings.Commands, sessionToken).ConfigureAwait(false);
                    _recognizer.SetCommands(_settings.Commands, Store.DirectoryPath);
                    await _recognizer.StartAsync(_settings.InputDeviceId, sessionToken).ConfigureAwait(false);
                    _listening = true;
                    // Authorization is sampled again because it may have changed while the
                    // recognizer started; recognition stays paused while audio plays or
                    // authorization is missing.
                    _authorizationPaused = !_canPlay();
                    _recognizer.SetPaused(_playingAudio || _authorizationPaused);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    _log("语音场控未启动：" + ex.Message);
                    SetStatus(_settings.ReplyEnabled ? "语音识别异常，语音回复可用" : "语音场控未启动：" + ex.Message);
                    return;
                }
            }
            SetStatus(_playingAudio ? "播放中（暂停识别）" : _listening ? "监听中" : "语音回复已就绪");
        }
        catch (OperationCanceledException)
        {
            // A cancelled start is torn down without changing the status text.
            await StopCoreAsync().ConfigureAwait(false);
            return;
        }
        catch (Exception ex)
        {
            await StopCoreAsync().ConfigureAwait(false);
            SetStatus("语音异常：" + ex.Message);
            _log(Status);
            return;
        }
        finally { _lifecycle.Release(); }
    }

    public async Task<bool> DeliverReplyAsync(LiveComment comment, ReplyMatch match, ICommentSender sender, CancellationToken token, Action? abandoned = null)
    {
        // Missing or Text-mode bindings go straight to the sender. Audio mode reports only whether
        // the request was queued; any other mode sends the text first and returns true if either
        // the send or the enqueue succeeded.
        var binding = _settings.ReplyEnabled ? _settings.Replies.FirstOrDefault(r => r.RuleKey == match.RuleKey) : null;
        if (binding is null || binding.Mode == VoiceReplyMode.Text)
            return await sender.SendReplyAsync(comment, match.Reply, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // The abandoned callback is passed only in Audio mode, where no text goes out; comments
        // without a receive timestamp use the current time as trigger time.
        var enqueued = _ready && _canPlay() && _queue?.TryEnqueue(new VoicePlaybackRequest("reply:" + binding.RuleKey,
            Store.ResolveAudio(binding.AudioFile),
            "公屏回复", TimeSpan.FromSeconds(30), comment.ReceivedAtTimestamp > 0 ? comment.ReceivedAtTimestamp : Stopwatch.GetTimestamp(), DateTimeOffset.UtcNow, binding.Mode == VoiceReplyMode.Audio ? abandoned : null)) == true;
        if (!enqueued) _log("本次语音回复未入队：模块未就绪、冷却、队列已满或主程序未运行。");
        else RefreshStatus();
        return binding.Mode == VoiceReplyMode.Audio ? enqueued : await sender.SendReplyAsync(comment, match.Reply, token).ConfigureAwait(false) || enqueued;
    }

    private async void OnRecognized(object? sender, VoiceUtterance utterance)
    {
        var cts = _session;
        // As an async void handler it catches every exception itself. Wait(0) drops an utterance
        // rather than queuing it while another is still being matched.
        if (!_ready || !_listening || _playingAudio || cts is null || !_canPlay() || !_recognitionGate.Wait(0)) return;
        var revision = Volatile.Read(ref _listenRevision);
        try
        {
            var started = Stopwatch.GetTimestamp();
            var matched = await _matcher.MatchAsync(utterance.Text, cts.Token).ConfigureAwait(false);
            if (matched is null)
            {
                if (Stopwatch.GetElapsedTime(_lastUnmatchedAt) > TimeSpan.FromSeconds(10))
                {
                    _lastUnmatchedAt = Stopwatch.GetTimestamp();
                    _log("语音指令未匹配：不确定、否定或无对应规则，未播放；未记录主播原话。");
                }
                return;
            }
            // Rechecked after the awaited match, since playback may have started or the session
            // stopped meanwhile.
            if (revision != Volatile.Read(ref _listenRevision) || !_listening || !_canPlay() || cts.IsCancellationRequested) return;
            var accepted = _queue?.TryEnqueue(new VoicePlaybackRequest("command:" + matched.Id,
                Store.ResolveAudio(matched.AudioFile), "主播指令", TimeSpan.FromSeconds(matched.CooldownSeconds), utterance.SpeechEndedAt, DateTimeOffset.UtcNow)) == true;
            _log($"语音指令判定；入队={accepted}；匹配耗时={Stopwatch.GetElapsedTime(started).TotalMilliseconds:F0}ms；识别至匹配={Stopwatch.GetElapsedTime(utterance.SpeechEndedAt).TotalMilliseconds:F0}ms。");
            if (accepted) RefreshStatus();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log("语音指令处理失败：" + ex.Message); }
        finally { _recognitionGate.Release(); }
    }

    private void OnPlayingChanged(bool playing)
    {
        _playingAudio = playing;
        // Invalidates any match that began before this change.
        Interlocked.Increment(ref _listenRevision);
        _recognizer.SetPaused(playing || _authorizationPaused);
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        if (_authorizationPaused) SetStatus("等待主程序授权，语音已暂停");
        else
        {
            var pending = _queue?.PendingCount ?? 0;
            // Priority is playing, then pending items, then listening, ready, stopped; for
            // example, playing with two queued yields the playing text with count 2.
            SetStatus(_playingAudio ? $"播放中（暂停识别），待播 {pending} 条" : pending > 0 ? $"等待播放 {pending} 条" : _listening ? "监听中" : _ready ? "语音回复已就绪" : "语音已停止");
        }
    }

    private void OnRecognizerFaulted(object? sender, string message)
    {
        // Recognition stays off until the next StartAsync; replies keep working because _ready is
        // left set.
        _listening = false;
        _log("语音识别异常：" + message);
        SetStatus("麦克风异常，请重新选择设备后保存");
    }

    private void SetStatus(string status)
    {
        // Repeated identical strings are ignored, so the log and listeners see only changes.
        if (Status == status) return;
        Status = status;
        _log("语音状态：" + status);
        StatusChanged?.Invoke(this, status);
    }

    public void StopPlayback()
    {
        _queue?.ClearAndCancel();
        _log("已停止语音并清空等待队列。");
    }

    public void SetAuthorization(bool authorized)
    {
        _authorizationPaused = !authorized;
        // Revoking authorization also discards queued and playing audio; granting it resumes
        // recognition but replays nothing.
        if (!authorized) _queue?.ClearAndCancel();
        _recognizer.SetPaused(!authorized || _playingAudio);
        if (_ready) RefreshStatus();
    }

    public async Task StopAsync()
    {
        // Cancelled before taking the lock so a StartAsync holding it aborts its awaits and
        // releases it.
        try { _session?.Cancel(); } catch (ObjectDisposedException) { }
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
            SetStatus("语音已停止");
        }
        finally { _lifecycle.Release(); }
    }

    private async Task StopCoreAsync()
    {
        _ready = false;
        _listening = false;
        Interlocked.Increment(ref _listenRevision);
        // Flags and revision are updated before cancelling, so concurrently running handlers bail
        // out early.
        if (_session is not null) await _session.CancelAsync().ConfigureAwait(false);
        if (_queue is not null)
        {
            await _queue.DisposeAsync().ConfigureAwait(false);
            _queue = null;
        }
        await _player.StopAsync().ConfigureAwait(false);
        await _recognizer.StopAsync().ConfigureAwait(false);
        // Taking and releasing the gate waits for an in-flight OnRecognized to finish before its
        // token source is disposed.
        await _recognitionGate.WaitAsync().ConfigureAwait(false);
        _recognitionGate.Release();
        _session?.Dispose();
        _session = null;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // Handlers are detached only after stopping, then the recognizer and player are disposed
        // with this service.
        _recognizer.Recognized -= OnRecognized;
        _recognizer.Faulted -= OnRecognizerFaulted;
        await _recognizer.DisposeAsync().ConfigureAwait(false);
        await _player.DisposeAsync().ConfigureAwait(false);
    }
}
