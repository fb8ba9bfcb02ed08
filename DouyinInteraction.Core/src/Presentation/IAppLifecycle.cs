/*
 * Lets callers ask the application to shut down through RequestShutdown.
 */
namespace DouyinInteraction.Core.Presentation;

public interface IAppLifecycle
{
    void RequestShutdown();
}
