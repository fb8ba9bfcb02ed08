/*
 * Whether voice replies are sent as text, as audio, or as both.
 */
namespace DouyinInteraction.Core.Voice;

public enum VoiceReplyMode
{
    Text,
    Audio,
    TextAndAudio
}
