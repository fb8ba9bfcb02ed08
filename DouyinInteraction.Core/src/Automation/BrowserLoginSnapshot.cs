namespace DouyinInteraction.Core.Automation;

/// <summary>
/// What a page shows that tells whether the account is signed in.
/// </summary>
public sealed record BrowserLoginSnapshot(
    string Url,
    string PageText,
    IReadOnlyList<string> ButtonTexts,
    IReadOnlyList<string> InputPlaceholders);
