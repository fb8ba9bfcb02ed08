using Microsoft.Playwright;

namespace DouyinInteraction.Core.Automation;

/// <summary>
/// Minimizes and restores the browser window that holds a page, through the page's DevTools
/// session (Browser.getWindowForTarget, then Browser.setWindowBounds with the window state).
/// </summary>
public sealed class BrowserWindowController
{
    /// <summary>
    /// Restores the window to its normal state and brings the page to the front.
    /// </summary>
    public async Task ShowAsync(IPage page)
    {
        await SetWindowStateAsync(page, "normal").ConfigureAwait(false);
        await page.BringToFrontAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Minimizes the window; the page keeps running.
    /// </summary>
    public Task HideAsync(IPage page) => SetWindowStateAsync(page, "minimized");

    private static async Task SetWindowStateAsync(IPage page, string windowState)
    {
        var session = await page.Context.NewCDPSessionAsync(page).ConfigureAwait(false);
        try
        {
            var window = await session.SendAsync("Browser.getWindowForTarget").ConfigureAwait(false);
            var windowId = window!.Value.GetProperty("windowId").GetInt32();
            await session.SendAsync("Browser.setWindowBounds", new()
            {
                ["windowId"] = windowId,
                ["bounds"] = new Dictionary<string, object> { ["windowState"] = windowState }
            }).ConfigureAwait(false);
        }
        finally
        {
            await session.DetachAsync().ConfigureAwait(false);
        }
    }
}
