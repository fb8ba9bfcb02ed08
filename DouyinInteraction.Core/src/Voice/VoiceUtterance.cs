/*
 * Pairs recognized speech text with a numeric timestamp of speech end.
 */
namespace DouyinInteraction.Core.Voice;

public sealed record VoiceUtterance(string Text, long SpeechEndedAt);
