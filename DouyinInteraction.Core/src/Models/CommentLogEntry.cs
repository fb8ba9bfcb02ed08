namespace DouyinInteraction.Core.Models;

/// <summary>
/// One comment shown in the log, with whether it was public or sent by this program.
/// </summary>
public sealed record CommentLogEntry(LiveComment Comment, CommentLogKind Kind);
