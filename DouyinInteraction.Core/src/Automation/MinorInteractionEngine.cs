using System.Text.Json;
using DouyinInteraction.Core.Configuration;
using DouyinInteraction.Core.Models;

namespace DouyinInteraction.Core.Automation;

/// <summary>
/// Stores the config and accounts in MinorAccountsDirectory/settings.json and the comment text in
/// MinorAccountsDirectory/comments.txt; missing files read as defaults and an empty text. Each
/// account gets its browser from the factory on its first login and keeps it until it is removed
/// or the engine is disposed.
/// </summary>
public sealed class MinorInteractionEngine(AppPaths paths, IMinorAccountBrowserServiceFactory factory) : IMinorInteractionEngine, IAsyncDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, IMinorAccountBrowserService> _browsers = new(StringComparer.Ordinal);

    private string SettingsFile => Path.Combine(paths.MinorAccountsDirectory, "settings.json");
    private string CommentFile => Path.Combine(paths.MinorAccountsDirectory, "comments.txt");

    public async Task<MinorSettingsSnapshot> LoadSettingsAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stored = await ReadAsync(cancellationToken).ConfigureAwait(false);
            var comments = File.Exists(CommentFile) ? await File.ReadAllTextAsync(CommentFile, cancellationToken).ConfigureAwait(false) : "";
            return new(stored.Config, stored.Accounts, comments);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Refuses invalid comment text with SettingsTextFormatException before anything is written;
    /// otherwise saves the corrected text.
    /// </summary>
    public async Task SaveSettingsAsync(MinorSettingsSnapshot snapshot, CancellationToken cancellationToken)
    {
        var validation = SettingsTextValidator.Scripts(snapshot.CommentText);
        validation.ThrowIfInvalid();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WriteAsync(new(snapshot.Config, [.. snapshot.Accounts]), cancellationToken).ConfigureAwait(false);
            await File.WriteAllTextAsync(CommentFile, validation.Text, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Adds an enabled account with a new id; throws InvalidOperationException once the list holds
    /// MaxAccounts accounts.
    /// </summary>
    public async Task AddAccountAsync(string displayName, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stored = await ReadAsync(cancellationToken).ConfigureAwait(false);
            if (stored.Accounts.Count >= stored.Config.MaxAccounts)
                throw new InvalidOperationException($"最多只能添加 {stored.Config.MaxAccounts} 个小号，请先移除不用的小号。");
            stored.Accounts.Add(new MinorAccountConfig(Guid.NewGuid().ToString("N"), displayName));
            await WriteAsync(stored, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Drops the account from the list, then stops and disposes its browser if it has one. Its
    /// browser profile folder stays on disk.
    /// </summary>
    public async Task RemoveAccountAsync(string accountId, CancellationToken cancellationToken)
    {
        IMinorAccountBrowserService? browser;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stored = await ReadAsync(cancellationToken).ConfigureAwait(false);
            stored.Accounts.RemoveAll(account => account.Id == accountId);
            await WriteAsync(stored, cancellationToken).ConfigureAwait(false);
            _browsers.Remove(accountId, out browser);
        }
        finally
        {
            _gate.Release();
        }

        if (browser is not null)
        {
            await browser.StopAsync().ConfigureAwait(false);
            await browser.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Opens the saved live-room link in the account's browser and waits until the user has
    /// logged in there, then stores the login time. Throws when the account is unknown or no
    /// usable live-room link is saved.
    /// </summary>
    public async Task LoginAccountAsync(string accountId, CancellationToken cancellationToken)
    {
        IMinorAccountBrowserService? browser;
        string url;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stored = await ReadAsync(cancellationToken).ConfigureAwait(false);
            var account = stored.Accounts.Find(item => item.Id == accountId)
                ?? throw new InvalidOperationException("未找到这个小号，请刷新列表后重试。");
            url = LiveRoomTargetNormalizer.NormalizeAudienceUrl(stored.Config.FallbackLiveRoomUrl);
            if (url.Length == 0)
                throw new InvalidOperationException("请先填写直播间链接（例如 https://live.douyin.com/123456789）并保存，再登录小号。");
            if (!_browsers.TryGetValue(accountId, out browser))
                _browsers[accountId] = browser = factory.Create(account);
        }
        finally
        {
            _gate.Release();
        }

        // The login can take minutes, so the settings are not locked meanwhile and are read again.
        await browser.StartAsync(cancellationToken).ConfigureAwait(false);
        await browser.LoginAsync(url, cancellationToken).ConfigureAwait(false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stored = await ReadAsync(cancellationToken).ConfigureAwait(false);
            var index = stored.Accounts.FindIndex(item => item.Id == accountId);
            if (index < 0) return;
            stored.Accounts[index] = stored.Accounts[index] with { LastLoginAt = DateTimeOffset.UtcNow };
            await WriteAsync(stored, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// False when the account has no browser yet (it was never logged in since start).
    /// </summary>
    public Task<bool> ShowAccountBrowserAsync(string accountId)
        => _browsers.TryGetValue(accountId, out var browser) ? browser.ShowBrowserAsync() : Task.FromResult(false);

    public Task<bool> HideAccountBrowserAsync(string accountId)
        => _browsers.TryGetValue(accountId, out var browser) ? browser.HideBrowserAsync() : Task.FromResult(false);

    /// <summary>
    /// Stops and disposes every account's browser.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        var browsers = _browsers.Values.ToList();
        _browsers.Clear();
        foreach (var browser in browsers)
        {
            await browser.StopAsync().ConfigureAwait(false);
            await browser.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task<StoredSettings> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(SettingsFile)) return new(new MinorInteractionConfig(), []);
        await using var stream = File.OpenRead(SettingsFile);
        var stored = await JsonSerializer.DeserializeAsync<StoredSettings>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
        return new(stored?.Config ?? new MinorInteractionConfig(), stored?.Accounts ?? []);
    }

    private async Task WriteAsync(StoredSettings settings, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(paths.MinorAccountsDirectory);
        await using var stream = File.Create(SettingsFile);
        await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    private sealed record StoredSettings(MinorInteractionConfig Config, List<MinorAccountConfig> Accounts);
}
