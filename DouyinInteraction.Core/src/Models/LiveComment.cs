/*
 * Immutable record of one live-room comment; its optional identifiers default to empty strings.
 */
namespace DouyinInteraction.Core.Models;

public sealed record LiveComment(
    string Nickname,
    string Message,
    string CommentId = "",
    string UserId = "",
    string Timestamp = "",
    string Source = "")
{
    public long ReceivedAtTimestamp { get; init; }
}
