/*
 * Describes a browser session that runs a live broadcast: starting it, navigating it, reading
 * login, status and metrics, clicking product explanation buttons, sending comments, and showing
 * or hiding the window.
 */
using DouyinInteraction.Core.Models;

namespace DouyinInteraction.Core.Automation;

public interface IBrowserAutomationService : ICommentSender, IAsyncDisposable
{
    event EventHandler<NetworkPayloadReceivedEventArgs>? NetworkPayloadReceived;
    bool IsBrowserHidden { get; }
    /// <summary>
    /// Defaults to an empty string for implementations that do not report send failures.
    /// </summary>
    string LastSendFailureReason => "";
    Task StartAsync(CancellationToken cancellationToken);
    Task NavigateToControlAsync(CancellationToken cancellationToken);
    Task NavigateToLoginAsync(CancellationToken cancellationToken);
    Task<bool> IsLoggedInAsync(CancellationToken cancellationToken);
    Task<string?> GetAccountNameAsync(CancellationToken cancellationToken);
    Task<string> GetLiveStatusAsync(CancellationToken cancellationToken);
    Task<LiveMetrics?> GetLiveMetricsAsync(CancellationToken cancellationToken);
    Task<string> GetLiveRoomTargetUrlAsync(CancellationToken cancellationToken);
    Task ResetLiveSessionAsync(CancellationToken cancellationToken);
    Task<bool> ClickExplainAsync(int productNumber, CancellationToken cancellationToken);
    Task<bool> ClickCancelExplainAsync(int productNumber, CancellationToken cancellationToken);
    Task RefreshAsync(CancellationToken cancellationToken);
    Task<bool> ShowBrowserAsync();
    Task<bool> HideBrowserAsync();
    Task StopAsync();

    /// <summary>
    /// Unless overridden, a request to pin returns false without sending, and unpinned text goes
    /// through SendCommentAsync.
    /// </summary>
    Task<bool> SendScriptCommentAsync(
        string text,
        bool pinAfterPublish,
        CancellationToken cancellationToken)
        => pinAfterPublish ? Task.FromResult(false) : SendCommentAsync(text, cancellationToken);
}
