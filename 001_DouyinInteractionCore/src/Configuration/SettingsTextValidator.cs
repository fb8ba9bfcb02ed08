namespace DouyinInteraction.Core.Configuration;

// SHELL: to be written (issue 2).
public static class SettingsTextValidator
{
    public static SettingsTextValidation Scripts(string? text) => throw new NotImplementedException();
    public static SettingsTextValidation Replies(string? text) => throw new NotImplementedException();
    public static string RemoveTemplateHints(string? text) => throw new NotImplementedException();
    public static string FormatReplyExample(string keyword) => throw new NotImplementedException();
}
