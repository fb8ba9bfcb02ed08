namespace DouyinInteraction.Core.Configuration;

/// <summary>
/// Which text the settings window edits: script lines or reply rules.
/// </summary>
public enum TextSettingsKind
{
    Script,
    Reply
}
