/*
 * The six states the engine reports through StatusChanged.
 */
namespace DouyinInteraction.Core.Automation;

public enum InteractionStatus
{
    Login,
    Running,
    Offline,
    Paused,
    Error,
    Stopped
}
