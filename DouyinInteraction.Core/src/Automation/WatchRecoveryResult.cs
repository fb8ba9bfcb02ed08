/*
 * Outcome of a watch recovery: not needed, resumed, or still pending.
 */
namespace DouyinInteraction.Core.Automation;

internal enum WatchRecoveryResult
{
    NotRequired,
    Resumed,
    Pending
}
