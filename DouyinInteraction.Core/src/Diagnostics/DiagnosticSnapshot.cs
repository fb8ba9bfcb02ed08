namespace DouyinInteraction.Core.Diagnostics;

/// <summary>
/// What a diagnostic export holds: when it was taken and the recorded lines.
/// </summary>
public sealed record DiagnosticSnapshot(DateTimeOffset CapturedAt, IReadOnlyList<string> Entries);
