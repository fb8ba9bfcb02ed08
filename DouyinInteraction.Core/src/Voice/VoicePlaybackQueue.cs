/*
 * Plays queued voice clips one at a time on a single background worker started by the constructor.
 * TryEnqueue turns a request away when the queue is stopped, playback is not authorized, three
 * requests are already waiting, or the key is playing, queued or still cooling down; each accepted
 * request releases the semaphore once. The worker drops requests older than 30 seconds or arriving
 * while unauthorized. It gives each clip its own cancellation source and re-checks authorization
 * every 100 ms while the clip plays. _sync guards the queue, _lastPlayed, _current and _playing.
 */
using System.Diagnostics;

namespace DouyinInteraction.Core.Voice;

public sealed class VoicePlaybackQueue : IAsyncDisposable
{
    private readonly object _sync = new();
    private readonly Queue<VoicePlaybackRequest> _queue = new();
    /// <summary>
    /// Maps a key to the UTC time its playback last started, for cooldown checks. Entries older
    /// than one hour are pruned after each start, and a key is removed again if its playback does
    /// not complete.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastPlayed = [];
    private readonly CancellationTokenSource _lifetime;
    /// <summary>
    /// Starts at zero, so the worker waits until the first enqueue; permits can outlive queue items
    /// after ClearAndCancel.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly IAudioPlayer _player;
    private readonly Func<bool> _authorized;
    private readonly Action<string> _log;
    private readonly Action<bool> _playingChanged;
    private readonly Task _worker;
    private string? _current;
    /// <summary>
    /// Cancellation source for the clip now playing, or null between clips; only touched under
    /// _sync.
    /// </summary>
    private CancellationTokenSource? _playing;

    public int PendingCount { get { lock (_sync) return _queue.Count; } }

    public VoicePlaybackQueue(IAudioPlayer player, Func<bool> authorized, Action<string> log,
        Action<bool> playingChanged, CancellationToken token)
    {
        _player = player;
        _authorized = authorized;
        _log = log;
        _playingChanged = playingChanged;
        // Linked so either the caller's token or DisposeAsync ends the worker loop.
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        _worker = Task.Run(RunAsync);
    }

    public bool TryEnqueue(VoicePlaybackRequest request)
    {
        lock (_sync)
        {
            if (_lifetime.IsCancellationRequested || !_authorized())
                return false;
            if (_queue.Count >= 3)
            {
                _log("语音队列已满，已跳过新触发。");
                return false;
            }
            // Cooldown runs from the last start to this request's EnqueuedAt: with a 30 s cooldown
            // and a start at 12:00:00, a request at 12:00:20 is rejected and one at 12:00:31 is
            // accepted.
            if (_current == request.Key ||
                _queue.Any(r => r.Key == request.Key) ||
                _lastPlayed.TryGetValue(request.Key, out var last) &&
                request.EnqueuedAt - last < request.Cooldown)
                return false;
            _queue.Enqueue(request);
            _signal.Release();
            return true;
        }
    }

    public void ClearAndCancel()
    {
        lock (_sync)
        {
            // Every discarded request gets its Abandoned callback; _current and _playing are reset
            // by the worker's finally, not here.
            foreach (var item in _queue) item.Abandoned?.Invoke();
            _queue.Clear();
            _playing?.Cancel();
        }
    }

    private async Task RunAsync()
    {
        try
        {
            while (true)
            {
                await _signal.WaitAsync(_lifetime.Token).ConfigureAwait(false);
                EventHandler<long>? started = null;
                var completed = false;
                VoicePlaybackRequest request;
                CancellationTokenSource playback;
                lock (_sync)
                {
                    // A leftover permit after ClearAndCancel emptied the queue lands here.
                    if (_queue.Count == 0) continue;
                    request = _queue.Dequeue();
                    if (DateTimeOffset.UtcNow - request.EnqueuedAt > TimeSpan.FromSeconds(30))
                    {
                        request.Abandoned?.Invoke();
                        _log("语音等待超过 30 秒，已丢弃过时触发。");
                        continue;
                    }
                    if (!_authorized())
                    {
                        request.Abandoned?.Invoke();
                        // Re-entering _sync is allowed because Monitor locks are re-entrant on the
                        // same thread.
                        ClearAndCancel();
                        _log("语音等待主程序授权或运行状态恢复。");
                        continue;
                    }
                    _current = request.Key;
                    // Linked to _lifetime so ClearAndCancel can stop only this clip while disposal
                    // stops both.
                    _playing = playback = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                }
                try
                {
                    _playingChanged(true);
                    playback.Token.ThrowIfCancellationRequested();
                    if (!_authorized()) { ClearAndCancel(); continue; }
                    // Measures the time from trigger to scheduling, using TriggeredAt as a
                    // Stopwatch timestamp.
                    var ms = Stopwatch.GetElapsedTime(request.TriggeredAt).TotalMilliseconds;
                    if (_player is IAudioPlaybackTelemetry telemetry)
                    {
                        started = (_, timestamp) => _log(
                            $"语音输出首帧；来源={request.Source}；触发至输出={Stopwatch.GetElapsedTime(request.TriggeredAt, timestamp).TotalMilliseconds:F0}ms。");
                        telemetry.PlaybackStarted += started;
                    }
                    var play = _player.PlayAsync(request.AudioPath, playback.Token);
                    lock (_sync)
                    {
                        // Stamped once PlayAsync has returned its task, so cooldown counts from
                        // the start of playback, not its end.
                        _lastPlayed[request.Key] = DateTimeOffset.UtcNow;
                        foreach (var stale in _lastPlayed
                            .Where(p => DateTimeOffset.UtcNow - p.Value > TimeSpan.FromHours(1))
                            .Select(p => p.Key).ToArray())
                            _lastPlayed.Remove(stale);
                    }
                    _log($"语音开始播放；来源={request.Source}；调度耗时={ms:F0}ms；等待={PendingCount}条。");
                    while (!play.IsCompleted)
                    {
                        // Wakes at least every 100 ms so a loss of authorization cancels a clip
                        // mid-play.
                        await Task.WhenAny(play, Task.Delay(100)).ConfigureAwait(false);
                        if (!_authorized()) ClearAndCancel();
                    }
                    await play.ConfigureAwait(false);
                    completed = true;
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { _log("语音播放失败：" + ex.Message); }
                finally
                {
                    // Covers cancellation, failure and the early continue above; dropping the key
                    // lets it be triggered again without waiting out the cooldown.
                    if (!completed)
                    {
                        request.Abandoned?.Invoke();
                        lock (_sync) _lastPlayed.Remove(request.Key);
                    }
                    if (started != null && _player is IAudioPlaybackTelemetry telemetry)
                        telemetry.PlaybackStarted -= started;
                    // Disposing under _sync, together with clearing _playing, keeps ClearAndCancel
                    // from cancelling a disposed source.
                    lock (_sync) { _current = null; _playing = null; playback.Dispose(); }
                    _playingChanged(false);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Order matters: drop pending and current playback, cancel _lifetime so WaitAsync throws,
        // then await the worker before disposing what it uses.
        ClearAndCancel();
        await _lifetime.CancelAsync().ConfigureAwait(false);
        await _worker.ConfigureAwait(false);
        _lifetime.Dispose();
        _signal.Dispose();
    }
}
