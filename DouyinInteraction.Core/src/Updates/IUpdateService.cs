/*
 * Checks for updates and starts an update from a given manifest, returning whether it began.
 */
namespace DouyinInteraction.Core.Updates;

public interface IUpdateService
{
    Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken);

    Task<bool> StartUpdateAsync(
        UpdateManifest manifest,
        CancellationToken cancellationToken);
}
