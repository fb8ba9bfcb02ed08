/*
 * Holds the result of checking settings text, either reply rules or script lines, and turns its
 * correction and error lists into user-facing messages. ThrowIfInvalid raises an exception
 * carrying the error text whenever any error exists.
 */
using DouyinInteraction.Core.Models;

namespace DouyinInteraction.Core.Configuration;

public sealed record SettingsTextValidation(
    bool IsReply,
    string Text,
    IReadOnlyList<string> Lines,
    IReadOnlyList<ReplyRule> Rules,
    IReadOnlyList<SettingsTextIssue> Corrections,
    IReadOnlyList<SettingsTextIssue> Errors)
{
    public bool IsValid => Errors.Count == 0;
    public bool WasCorrected => Corrections.Count > 0;

    /// <summary>
    /// IsReply selects which format hint follows the listed errors.
    /// </summary>
    public string ErrorMessage =>
        Describe(Errors) +
        (IsReply
            ? "\n\n回复格式：关键词1 关键词2 ---- 回复内容\n例如：多少钱 价格 ---- 亲，点击小黄车查看价格。\n每行一条规则；尚未保存，请修改后重试。"
            : "\n\n话术格式：每行填写一条完整话术，不要只填写井号。\n尚未保存，请修改后重试。");

    public string CorrectionMessage => Describe(Corrections);

    public void ThrowIfInvalid()
    {
        if (!IsValid)
            throw new SettingsTextFormatException(this);
    }

    /// <summary>
    /// With 10 issues, the first 8 are listed and one extra line reports the remaining 2.
    /// </summary>
    private static string Describe(IReadOnlyList<SettingsTextIssue> issues) =>
        string.Join("\n", issues.Take(8).Select(issue => $"第 {issue.Line} 行：{issue.Message}")) +
        (issues.Count > 8 ? $"\n另有 {issues.Count - 8} 行，请分批修改。" : "");
}

public sealed class SettingsTextFormatException(SettingsTextValidation validation) : FormatException(validation.ErrorMessage);
