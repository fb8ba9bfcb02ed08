/*
 * Opens the file at the given path asynchronously, honouring a cancellation token.
 */
namespace DouyinInteraction.Core.Presentation;

public interface IFileLauncher
{
    Task OpenAsync(string path, CancellationToken cancellationToken);
}
