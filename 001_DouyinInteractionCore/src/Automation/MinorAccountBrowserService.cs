using DouyinInteraction.Core.Configuration;
using DouyinInteraction.Core.Models;

namespace DouyinInteraction.Core.Automation;

// SHELL: to be written (issue 2).
public sealed class MinorAccountBrowserService(AppPaths paths, MinorAccountConfig account, BrowserWindowController windowController) : IMinorAccountBrowserService
{
    public Task StartAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<bool> IsLoggedInAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task LoginAsync(string liveRoomUrl, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task NavigateToLiveRoomAsync(string liveRoomUrl, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<bool> SendCommentAsync(string text, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<bool> ShowBrowserAsync() => throw new NotImplementedException();
    public Task<bool> HideBrowserAsync() => throw new NotImplementedException();
    public Task StopAsync() => throw new NotImplementedException();
    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
