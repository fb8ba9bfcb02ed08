/*
 * Declares the device, clip and contract types for voice features: a player that prepares, probes
 * and plays audio files, and a recognizer that raises events for utterances and faults.
 */
namespace DouyinInteraction.Core.Voice;

public sealed record AudioEndpoint(string Id, string Name);
public sealed record AudioClipInfo(TimeSpan Duration);

public interface IAudioPlayer : IAsyncDisposable
{
    Task PrepareAsync(string? outputDeviceId, float volume, IReadOnlyList<string> files, CancellationToken token);
    Task<AudioClipInfo> ProbeAsync(string path, CancellationToken token);
    Task PlayAsync(string path, CancellationToken token);
    Task StopAsync() => Task.CompletedTask;
}

public interface IVoiceRecognizer : IAsyncDisposable
{
    event EventHandler<VoiceUtterance>? Recognized;
    event EventHandler<string>? Faulted;
    Task StartAsync(string? inputDeviceId, CancellationToken token);
    void SetPaused(bool paused);
    Task StopAsync();
    /// <summary>
    /// Both default members do nothing, so implementers only need to override them when they have
    /// work to do.
    /// </summary>
    void SetCommands(IReadOnlyList<VoiceCommandRule> commands, string dataDirectory) { }
}
