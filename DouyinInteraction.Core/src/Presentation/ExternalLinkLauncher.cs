/*
 * Implements link opening as a no-op: one shared instance returns a completed task and opens
 * nothing.
 */
namespace DouyinInteraction.Core.Presentation;

internal sealed class NoopExternalLinkLauncher : IExternalLinkLauncher
{
    public static NoopExternalLinkLauncher Instance { get; } = new();

    private NoopExternalLinkLauncher()
    {
    }

    public Task OpenAsync(string url, CancellationToken cancellationToken) => Task.CompletedTask;
}
