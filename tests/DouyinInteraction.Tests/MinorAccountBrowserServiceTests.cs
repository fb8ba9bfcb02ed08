/*
 * Drives one browser session for a minor account through login, comment sending, window hide/show,
 * muting and stop. It then reopens the same account to show the login is kept in the account's
 * folder under AppPaths. A two-minute token bounds every browser call, and Dispose removes the
 * temp directory.
 */
using DouyinInteraction.Core.Automation;
using DouyinInteraction.Core.Configuration;
using DouyinInteraction.Core.Models;
using DouyinInteraction.Stubs;

namespace DouyinInteraction.Tests;

/// <summary>
/// Runs the real browser found by ChromiumExecutableResolver (on Linux: a chrome.exe link to
/// Chromium on PATH, under xvfb-run) against the stand-in live room.
/// </summary>
public sealed class MinorAccountBrowserServiceTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("minor-browser-").FullName;

    [Fact]
    public async Task LogsInPostsCommentsAndKeepsTheLoginInItsProfile()
    {
        using var room = new LiveRoomStandIn();
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var paths = new AppPaths(_directory);
        var factory = new MinorAccountBrowserServiceFactory(paths);
        var account = new MinorAccountConfig("a1", "小号1");

        await using (var browser = factory.Create(account))
        {
            await browser.StartAsync(timeout.Token);
            var login = browser.LoginAsync(room.RoomUrl, timeout.Token);
            // Login waits for the scan confirmation, so after 1.5 s it must still be pending, and
            // sending before then fails.
            await Task.Delay(1500);
            Assert.False(login.IsCompleted);
            Assert.False(await browser.IsLoggedInAsync(timeout.Token));
            Assert.False(await browser.SendCommentAsync("未登录时发送", timeout.Token));

            // ConfirmScan lets the pending login finish; the 30 s cap stops a stuck login from
            // hanging the test.
            room.ConfirmScan();
            await login.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.True(await browser.SendCommentAsync("主播好", timeout.Token));
            Assert.Equal(["主播好"], room.Comments);
            Assert.True(await browser.HideBrowserAsync());
            Assert.True(await browser.ShowBrowserAsync());

            // After Mute the input box keeps the text, and the failure reason says so. The two
            // failed sends (unlogged and muted) leave two gzipped page-evidence files.
            room.Mute();
            Assert.False(await browser.SendCommentAsync("被禁言后发送", timeout.Token));
            Assert.Contains("没有清空", browser.LastSendFailureReason);
            Assert.Equal(2, Directory.GetFiles(Path.Combine(_directory, "diagnostics", "page-evidence"), "*.json.gz").Length);
            await browser.StopAsync();
            // Once stopped, the window can no longer be shown.
            Assert.False(await browser.ShowBrowserAsync());
        }

        // The profile folder is named by the account Id and outlives disposal. A new service for
        // the same account is logged in after just navigating to the room.
        Assert.True(Directory.Exists(Path.Combine(paths.MinorAccountsDirectory, "a1")));
        await using var again = factory.Create(account);
        await again.NavigateToLiveRoomAsync(room.RoomUrl, timeout.Token);
        Assert.True(await again.IsLoggedInAsync(timeout.Token));
    }

    public void Dispose() => Directory.Delete(_directory, true);
}
