/*
 * Declares a second browser session that logs in, opens a live room by URL and sends comments
 * there, with the same default empty failure reason.
 */
namespace DouyinInteraction.Core.Automation;

public interface IMinorAccountBrowserService : IAsyncDisposable
{
    string LastSendFailureReason => "";
    Task StartAsync(CancellationToken cancellationToken);
    Task<bool> IsLoggedInAsync(CancellationToken cancellationToken);
    Task LoginAsync(string liveRoomUrl, CancellationToken cancellationToken);
    Task NavigateToLiveRoomAsync(string liveRoomUrl, CancellationToken cancellationToken);
    Task<bool> SendCommentAsync(string text, CancellationToken cancellationToken);
    Task<bool> ShowBrowserAsync();
    Task<bool> HideBrowserAsync();
    Task StopAsync();
}
