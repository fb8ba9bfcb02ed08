namespace DouyinInteraction.Core.Models;

/// <summary>
/// Snapshot of minor-account interaction settings, accounts and comment text.
/// </summary>
public sealed record MinorSettingsSnapshot(
    MinorInteractionConfig Config,
    IReadOnlyList<MinorAccountConfig> Accounts,
    string CommentText);
