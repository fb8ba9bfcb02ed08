namespace DouyinInteraction.Core.Models;

/// <summary>
/// Selected reply, including the matched keyword, rule and scoring metadata.
/// </summary>
public sealed record ReplyMatch(
    string Reply,
    string MatchedKeyword,
    double Score,
    string RuleId,
    IReadOnlyList<string> Keywords,
    string? Intent = null,
    string Method = "keyword",
    string RuleKey = "");
