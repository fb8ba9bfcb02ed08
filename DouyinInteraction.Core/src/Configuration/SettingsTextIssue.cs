namespace DouyinInteraction.Core.Configuration;

/// <summary>
/// One error or correction in a settings text, at a 1-based line number.
/// </summary>
public sealed record SettingsTextIssue(int Line, string Message);
