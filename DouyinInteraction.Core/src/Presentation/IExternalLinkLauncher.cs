/*
 * Opens the given URL asynchronously, honouring a cancellation token.
 */
namespace DouyinInteraction.Core.Presentation;

public interface IExternalLinkLauncher
{
    Task OpenAsync(string url, CancellationToken cancellationToken);
}
