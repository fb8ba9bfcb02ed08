/*
 * Resolves a live-room target string asynchronously, with a cancellation token.
 */
namespace DouyinInteraction.Core.Automation;

public interface ILiveRoomTargetResolver
{
    Task<string> ResolveAsync(CancellationToken cancellationToken);
}
