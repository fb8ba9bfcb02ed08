/*
 * Post hands over an action to run later and returns nothing, so the caller does not wait.
 */
namespace DouyinInteraction.Core.Presentation;

public interface IUiDispatcher
{
    void Post(Action action);
}
