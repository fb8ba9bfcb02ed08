using System.Text.RegularExpressions;
using DouyinInteraction.Core.Models;
using DouyinInteraction.Core.Replies;

namespace DouyinInteraction.Core.Configuration;

/// <summary>
/// Checks the text of the script and reply editors. Every line is trimmed and blank lines are
/// dropped from Lines and Rules; issues carry the 1-based number of the line in the original text.
/// A line of only '#'/'＃' (and whitespace) is an error; leading '#'/'＃' are removed as a
/// correction. Text is the corrected text: when valid, Lines joined by "\n"; when invalid, every
/// original line (blank ones included, wrong ones trimmed but otherwise as typed), so the line
/// numbers of ErrorMessage still point into the text written back to the editor.
/// </summary>
public static partial class SettingsTextValidator
{
    /// <summary>
    /// Lines TextSettingsWindow and ErrorMessage show as format hints, which a pasted text may carry.
    /// </summary>
    private static readonly string[] HintLines =
    [
        "例如：多少钱 价格 ---- 亲，点击小黄车查看价格。",
        "每行一条规则；尚未保存，请修改后重试。",
        "话术格式：每行填写一条完整话术，不要只填写井号。",
        "尚未保存，请修改后重试。",
    ];

    /// <summary>
    /// One script per line.
    /// </summary>
    public static SettingsTextValidation Scripts(string? text) => Validate(text, false);

    /// <summary>
    /// One rule per line: an optional "[intent] " (ReplyIntents.IsKnown, else an error), keywords
    /// split on whitespace, the separator "----" (the first run of four or more '-'), and the reply.
    /// A line without "----" whose separator is typed full-width ("——" or "－－", two or more) is
    /// corrected. A missing separator, no keyword or an empty reply is an error. A valid line is
    /// rewritten as ReplyEditorRow.ToLine writes it: "[intent] k1 k2 ---- reply".
    /// </summary>
    public static SettingsTextValidation Replies(string? text) => Validate(text, true);

    /// <summary>
    /// Drops the lines a template or a copied message may carry that are no content: lines starting
    /// with "//", lines holding the placeholder format "关键词1 关键词2 ---- 回复内容", and the hint
    /// lines of ErrorMessage. Other lines are kept as they are; line breaks become "\n".
    /// </summary>
    public static string RemoveTemplateHints(string? text) =>
        string.Join("\n", (text ?? "").ReplaceLineEndings("\n").Split('\n').Where(line =>
        {
            var trimmed = line.Trim();
            return !trimmed.StartsWith("//", StringComparison.Ordinal)
                   && !trimmed.Contains("关键词1 关键词2 ---- 回复内容", StringComparison.Ordinal)
                   && !HintLines.Contains(trimmed);
        }));

    /// <summary>
    /// Makes one keyword safe for a reply line: whitespace is removed (so the keyword stays one
    /// keyword), runs of four or more '-' are removed (so it cannot hold the separator), and leading
    /// '#', '＃' and '[' are removed (so it cannot read as a '#' hint or an intent). None of these
    /// characters are letters or digits, so comment matching, which compares only those, sees the
    /// same keyword. Keywords Replies produces come back unchanged.
    /// </summary>
    public static string FormatReplyExample(string keyword) =>
        Separator().Replace(Whitespace().Replace(keyword ?? "", ""), "").TrimStart('#', '＃', '[');

    private static SettingsTextValidation Validate(string? text, bool isReply)
    {
        var shown = (text ?? "").ReplaceLineEndings("\n").Split('\n');
        var lines = new List<string>();
        var rules = new List<ReplyRule>();
        var corrections = new List<SettingsTextIssue>();
        var errors = new List<SettingsTextIssue>();
        for (var i = 0; i < shown.Length; i++)
        {
            var line = shown[i] = shown[i].Trim();
            if (line.Length == 0) continue;
            string? error = null;
            if (line.All(ch => ch is '#' or '＃' || char.IsWhiteSpace(ch)))
                error = "只填写了井号，请填写完整内容。";
            else if (line[0] is '#' or '＃')
            {
                line = shown[i] = LeadingHashes().Replace(line, "");
                corrections.Add(new(i + 1, "已去掉行首的井号。"));
            }
            if (error is null && isReply)
                error = ParseReply(ref line, i + 1, rules, corrections);
            if (error is null)
                lines.Add(shown[i] = line);
            else
                errors.Add(new(i + 1, error));
        }
        return new(isReply, string.Join("\n", errors.Count == 0 ? lines : shown), lines, rules, corrections, errors);
    }

    private static string? ParseReply(ref string line, int number, List<ReplyRule> rules, List<SettingsTextIssue> corrections)
    {
        var intent = "";
        var rest = line;
        if (line[0] == '[' && line.IndexOf(']') is > 0 and var close)
        {
            intent = line[1..close].Trim();
            rest = line[(close + 1)..];
        }
        if (!ReplyIntents.IsKnown(intent)) return $"无法识别的意图“{intent}”。";
        var separator = Separator().Match(rest);
        var wide = !separator.Success && (separator = WideSeparator().Match(rest)).Success;
        if (!separator.Success) return "缺少分隔符 ----。";
        var keywords = rest[..separator.Index].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var reply = rest[(separator.Index + separator.Length)..].Trim();
        if (keywords.Length == 0) return "分隔符左侧缺少关键词。";
        if (reply.Length == 0) return "分隔符右侧缺少回复内容。";
        if (wide) corrections.Add(new(number, "已将全角分隔符改为 ----。"));
        line = (intent.Length == 0 ? "" : $"[{intent}] ") + string.Join(" ", keywords) + " ---- " + reply;
        rules.Add(new(keywords, reply, intent.Length == 0 ? null : intent));
        return null;
    }

    [GeneratedRegex(@"-{4,}")]
    private static partial Regex Separator();

    [GeneratedRegex(@"[—－]{2,}")]
    private static partial Regex WideSeparator();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    [GeneratedRegex(@"^[#＃\s]+")]
    private static partial Regex LeadingHashes();
}
