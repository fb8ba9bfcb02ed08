namespace DouyinInteraction.Core.Models;

/// <summary>
/// A keyword-triggered reply rule.
/// </summary>
public sealed record ReplyRule(
    IReadOnlyList<string> Keywords,
    string Reply,
    string? Intent = null,
    IReadOnlyList<string>? Examples = null);
