/*
 * Immutable interaction settings whose constructor normalizes out-of-range numbers into usable
 * values.
 */
namespace DouyinInteraction.Core.Models;

public sealed record MinorInteractionConfig(
    bool Enabled = true,
    double MinIntervalSeconds = 30,
    double MaxIntervalSeconds = 90,
    string FallbackLiveRoomUrl = "",
    int MaxAccounts = 5)
{
    public bool Enabled { get; init; } = Enabled;

    public string FallbackLiveRoomUrl { get; init; } = FallbackLiveRoomUrl;

    /// <summary>
    /// Negative intervals are clamped to zero; the minimum is never checked against the maximum.
    /// </summary>
    public double MinIntervalSeconds { get; init; } = Math.Max(0, MinIntervalSeconds);

    public double MaxIntervalSeconds { get; init; } = Math.Max(0, MaxIntervalSeconds);

    /// <summary>
    /// A zero or negative account limit falls back to five.
    /// </summary>
    public int MaxAccounts { get; init; } = MaxAccounts <= 0 ? 5 : MaxAccounts;
}
