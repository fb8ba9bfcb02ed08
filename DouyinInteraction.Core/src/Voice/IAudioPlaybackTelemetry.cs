namespace DouyinInteraction.Core.Voice;

/// <summary>
/// Raised as each audio playback starts, carrying the Stopwatch timestamp of its first audible read.
/// </summary>
public interface IAudioPlaybackTelemetry
{
    event EventHandler<long> PlaybackStarted;
}
