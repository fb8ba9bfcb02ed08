namespace DouyinInteraction.Core.Models;

/// <summary>
/// Run state of one helper account.
/// </summary>
public enum MinorAccountRunState
{
    NotLoggedIn,
    Offline,
    TargetUnavailable,
    Sending,
    Paused
}
