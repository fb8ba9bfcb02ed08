/*
 * The nine main menu sections, in order, from the dashboard to the audio settings.
 */
namespace DouyinInteraction.Core.Presentation;

public enum MainMenuSection
{
    Dashboard,
    ExplainSettings,
    ScriptSettings,
    ReplySettings,
    MinorInteraction,
    CommerceTools,
    VoiceControl,
    VoiceReplies,
    AudioSettings
}
