namespace DouyinInteraction.Core.Voice;

/// <summary>
/// Raised as each audio playback starts, carrying a long value.
/// </summary>
public interface IAudioPlaybackTelemetry
{
    event EventHandler<long> PlaybackStarted;
}
