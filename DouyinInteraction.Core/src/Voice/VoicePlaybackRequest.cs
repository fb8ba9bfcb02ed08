/*
 * Immutable description of one queued voice playback and its cooldown.
 */
namespace DouyinInteraction.Core.Voice;

public sealed record VoicePlaybackRequest(string Key, string AudioPath, string Source, TimeSpan Cooldown, long TriggeredAt, DateTimeOffset EnqueuedAt, Action? Abandoned = null);
