/*
 * Exposes the running application's version as a string.
 */
namespace DouyinInteraction.Core.Presentation;

public interface IAppVersionProvider
{
    string Version { get; }
}
