/*
 * Immutable snapshot of live-room figures kept as strings, plus an optional update time.
 */
namespace DouyinInteraction.Core.Models;

public sealed record LiveMetrics(
    string Sales = "",
    string Online = "",
    string Duration = "",
    DateTimeOffset? UpdatedAt = null);
