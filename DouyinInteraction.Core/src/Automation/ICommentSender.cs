/*
 * Sends text comments, and builds replies on top of the plain send.
 */
using DouyinInteraction.Core.Models;

namespace DouyinInteraction.Core.Automation;

public interface ICommentSender
{
    Task<bool> SendCommentAsync(string text, CancellationToken cancellationToken);

    Task<bool> SendReplyAsync(LiveComment comment, string reply, CancellationToken cancellationToken)
        => SendCommentAsync($"@{comment.Nickname} {reply}", cancellationToken);
}
