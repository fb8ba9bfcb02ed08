/*
 * Tests MinorInteractionEngine's settings persistence and account lifecycle. FakeFactory records
 * every FakeBrowser it hands out, so start, login, hide, stop and dispose calls can be checked in
 * order. Settings are saved under a fresh AppPaths directory, and a second engine instance reloads
 * them to show they came from disk. Comment text goes through script validation, so a leading hash
 * is dropped and a hash-only line makes the save throw.
 */
using DouyinInteraction.Core.Automation;
using DouyinInteraction.Core.Configuration;
using DouyinInteraction.Core.Models;

namespace DouyinInteraction.Tests;

/// <summary>
/// Needs SettingsTextValidator.Scripts: every test here saves comment text.
/// </summary>
public sealed class MinorInteractionEngineTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("minor-engine-").FullName;

    [Fact]
    public async Task SettingsRoundTripAndInvalidCommentTextIsRefused()
    {
        var engine = new MinorInteractionEngine(new AppPaths(_directory), new FakeFactory());
        // An empty directory loads defaults: a default config, no accounts and empty comment text.
        var empty = await engine.LoadSettingsAsync(default);
        Assert.Equal(new MinorInteractionConfig(), empty.Config);
        Assert.Empty(empty.Accounts);
        Assert.Equal("", empty.CommentText);

        // The second comment line starts with "#", which the save corrects away while keeping the
        // rest of the line.
        var config = new MinorInteractionConfig(false, 12, 34, "https://live.douyin.com/123456", 3);
        var account = new MinorAccountConfig("a1", "小号1", false, DateTimeOffset.UnixEpoch, null);
        await engine.SaveSettingsAsync(new(config, [account], "欢迎来到直播间\n#喜欢的点点关注"), default);
        var loaded = await new MinorInteractionEngine(new AppPaths(_directory), new FakeFactory()).LoadSettingsAsync(default);
        Assert.Equal(config, loaded.Config);
        Assert.Equal([account], loaded.Accounts);
        Assert.DoesNotContain("#", loaded.CommentText);
        Assert.Contains("喜欢的点点关注", loaded.CommentText);

        // The hash-only line throws SettingsTextFormatException. The next load equals the earlier
        // one, so a refused save writes nothing, not even MaxAccounts 9.
        await Assert.ThrowsAsync<SettingsTextFormatException>(() => engine.SaveSettingsAsync(new(config with { MaxAccounts = 9 }, [], "好\n#"), default));
        Assert.Equal(loaded, await engine.LoadSettingsAsync(default), new SnapshotComparer());
    }

    [Fact]
    public async Task AccountsAreLimitedLoggedInThroughTheirOwnBrowserAndRemoved()
    {
        var factory = new FakeFactory();
        await using var engine = new MinorInteractionEngine(new AppPaths(_directory), factory);
        // MaxAccounts 2 caps the list: the third add throws, and the two saved accounts remain.
        await engine.SaveSettingsAsync(new(new MinorInteractionConfig(MaxAccounts: 2), [], "欢迎"), default);
        await engine.AddAccountAsync("小号1", default);
        await engine.AddAccountAsync("小号2", default);
        var limit = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.AddAccountAsync("小号3", default));
        Assert.Contains("2 个小号", limit.Message);
        var accounts = (await engine.LoadSettingsAsync(default)).Accounts;
        Assert.Equal(["小号1", "小号2"], accounts.Select(a => a.DisplayName));
        Assert.NotEqual(accounts[0].Id, accounts[1].Id);
        Assert.All(accounts, a => Assert.NotEmpty(a.Id));

        // With no live-room URL, login throws before any browser is created, so Created stays
        // empty.
        var noLink = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.LoginAccountAsync(accounts[0].Id, default));
        Assert.Contains("直播间链接", noLink.Message);
        Assert.Empty(factory.Created);

        // The fallback URL is free text containing a room_id, which login receives already
        // normalised into the canonical room link.
        await engine.SaveSettingsAsync(new(new MinorInteractionConfig(FallbackLiveRoomUrl: "进入直播间 room_id=7400000000001", MaxAccounts: 2), accounts, "欢迎"), default);
        await engine.LoginAccountAsync(accounts[0].Id, default);
        // Logging in the same account twice reuses one browser: a single FakeBrowser sees start
        // and login twice.
        await engine.LoginAccountAsync(accounts[0].Id, default);
        var browser = Assert.Single(factory.Created);
        Assert.Equal(["start", "login https://live.douyin.com/7400000000001", "start", "login https://live.douyin.com/7400000000001"], browser.Calls);
        Assert.NotNull((await engine.LoadSettingsAsync(default)).Accounts[0].LastLoginAt);
        Assert.True(await engine.HideAccountBrowserAsync(accounts[0].Id));
        // Account 2 has never logged in and has no browser, so Show returns false.
        Assert.False(await engine.ShowAccountBrowserAsync(accounts[1].Id));

        // Removal hides, stops and disposes that account's browser in that order and drops the
        // account. That frees a slot, so a third add succeeds again.
        await engine.RemoveAccountAsync(accounts[0].Id, default);
        Assert.Equal([accounts[1]], (await engine.LoadSettingsAsync(default)).Accounts);
        Assert.Equal(["hide", "stop", "dispose"], browser.Calls[^3..]);
        Assert.False(await engine.ShowAccountBrowserAsync(accounts[0].Id));
        await engine.AddAccountAsync("小号3", default);
    }

    public void Dispose() => Directory.Delete(_directory, true);

    /// <summary>
    /// Accounts are compared element by element with SequenceEqual. The constant hash code sends
    /// every comparison through Equals.
    /// </summary>
    private sealed class SnapshotComparer : IEqualityComparer<MinorSettingsSnapshot>
    {
        public bool Equals(MinorSettingsSnapshot? x, MinorSettingsSnapshot? y)
            => x!.Config == y!.Config && x.Accounts.SequenceEqual(y.Accounts) && x.CommentText == y.CommentText;
        public int GetHashCode(MinorSettingsSnapshot obj) => 0;
    }

    private sealed class FakeFactory : IMinorAccountBrowserServiceFactory
    {
        public List<FakeBrowser> Created { get; } = [];
        public IMinorAccountBrowserService Create(MinorAccountConfig account)
        {
            var browser = new FakeBrowser();
            Created.Add(browser);
            return browser;
        }
    }

    /// <summary>
    /// Logs each lifecycle call to Calls in order. IsLoggedInAsync and SendCommentAsync always
    /// report success and log nothing.
    /// </summary>
    private sealed class FakeBrowser : IMinorAccountBrowserService
    {
        public List<string> Calls { get; } = [];
        public Task StartAsync(CancellationToken cancellationToken) { Calls.Add("start"); return Task.CompletedTask; }
        public Task<bool> IsLoggedInAsync(CancellationToken cancellationToken) => Task.FromResult(true);
        public Task LoginAsync(string liveRoomUrl, CancellationToken cancellationToken) { Calls.Add("login " + liveRoomUrl); return Task.CompletedTask; }
        public Task NavigateToLiveRoomAsync(string liveRoomUrl, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task<bool> SendCommentAsync(string text, CancellationToken cancellationToken) => Task.FromResult(true);
        public Task<bool> ShowBrowserAsync() { Calls.Add("show"); return Task.FromResult(true); }
        public Task<bool> HideBrowserAsync() { Calls.Add("hide"); return Task.FromResult(true); }
        public Task StopAsync() { Calls.Add("stop"); return Task.CompletedTask; }
        public ValueTask DisposeAsync() { Calls.Add("dispose"); return ValueTask.CompletedTask; }
    }
}
