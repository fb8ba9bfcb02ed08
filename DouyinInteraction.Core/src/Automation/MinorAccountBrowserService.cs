using DouyinInteraction.Core.Configuration;
using DouyinInteraction.Core.Diagnostics;
using DouyinInteraction.Core.Models;
using Microsoft.Playwright;

namespace DouyinInteraction.Core.Automation;

/// <summary>
/// One helper account's own visible Edge/Chrome window, launched through Playwright with a
/// persistent profile under MinorAccountsDirectory/&lt;account Id&gt;, so the login survives
/// restarts. It watches a viewer live room and posts comments through the room's chat input.
/// </summary>
public sealed class MinorAccountBrowserService(AppPaths paths, MinorAccountConfig account, BrowserWindowController windowController) : IMinorAccountBrowserService
{
    private const string InputSelector =
        ".webcast-chatroom___input-container textarea:visible, .webcast-chatroom___input-container [contenteditable=\"true\"]:visible";

    /// <summary>
    /// Logged in means: a visible chat input that is neither disabled nor read-only, no
    /// placeholder on it that asks for a login, and no visible text node outside the chat list
    /// that reads exactly 登录 or 需先登录，才能开始聊天 (the room header shows 登录 while signed out).
    /// </summary>
    internal const string LoginStateScript = """
        () => {
          const visible = el => {
            const r = el.getBoundingClientRect(), s = getComputedStyle(el);
            return r.width > 0 && r.height > 0 && s.display !== 'none' && s.visibility !== 'hidden';
          };
          const prompt = /^(?:登录|需先登录，才能开始聊天)$/;
          const input = [...document.querySelectorAll('.webcast-chatroom___input-container textarea,.webcast-chatroom___input-container [contenteditable="true"]')].find(visible);
          if (!input || input.disabled || input.readOnly || input.getAttribute('aria-disabled') === 'true') return false;
          if (/登录/.test(input.getAttribute('placeholder') || input.getAttribute('data-placeholder') || '')) return false;
          const walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT);
          for (let node = walker.nextNode(); node; node = walker.nextNode()) {
            const parent = node.parentElement;
            if (!prompt.test(node.textContent.trim()) || !parent || !visible(parent)) continue;
            if (!parent.closest('[class*="comment-item"],[class*="chatroom___list"],[data-e2e="chat-message"]')) return false;
          }
          return true;
        }
        """;

    private IPlaywright? _playwright;
    private IBrowserContext? _context;
    private IPage? _page;

    public string LastSendFailureReason { get; private set; } = "";

    /// <summary>
    /// Launches the browser unless its page is still open; a window the user closed is launched
    /// again. The bundled browser is tried first, then an installed Edge or Chrome.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (_page is { IsClosed: false }) return;
        await StopAsync().ConfigureAwait(false);
        var executable = ChromiumExecutableResolver.ResolveBundledChromiumExecutablePath(AppContext.BaseDirectory)
            ?? ChromiumExecutableResolver.ResolveSystemChromiumExecutablePath()
            ?? throw new InvalidOperationException("未找到可用的浏览器，请先安装 Microsoft Edge 或 Google Chrome 后重试。");
        var profile = Path.Combine(paths.MinorAccountsDirectory, account.Id);
        Directory.CreateDirectory(profile);
        _playwright = await Playwright.CreateAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
        _context = await _playwright.Chromium.LaunchPersistentContextAsync(profile, new()
        {
            ExecutablePath = executable,
            Headless = false,
            ViewportSize = ViewportSize.NoViewport,
            Args = ["--no-first-run", "--no-default-browser-check", "--disable-sync", "--disable-background-networking", "--disable-component-update"]
        }).WaitAsync(cancellationToken).ConfigureAwait(false);
        _page = _context.Pages.FirstOrDefault() ?? await _context.NewPageAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// False while the browser is not running; see LoginStateScript for the rule.
    /// </summary>
    public async Task<bool> IsLoggedInAsync(CancellationToken cancellationToken)
    {
        if (_page is not { IsClosed: false } page) return false;
        try
        {
            return await page.EvaluateAsync<bool>(LoginStateScript).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (PlaywrightException)
        {
            // The page was navigating or closing; ask again on the next poll.
            return false;
        }
    }

    /// <summary>
    /// Shows the window on the live room and checks once a second until the user has logged in.
    /// Throws when the user closes the window first.
    /// </summary>
    public async Task LoginAsync(string liveRoomUrl, CancellationToken cancellationToken)
    {
        await NavigateToLiveRoomAsync(liveRoomUrl, cancellationToken).ConfigureAwait(false);
        await ShowBrowserAsync().ConfigureAwait(false);
        while (!await IsLoggedInAsync(cancellationToken).ConfigureAwait(false))
        {
            if (_page is not { IsClosed: false })
                throw new InvalidOperationException($"小号“{account.DisplayName}”的浏览器已关闭，登录未完成。");
            await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Starts the browser when needed, then opens the address and waits for its document.
    /// </summary>
    public async Task NavigateToLiveRoomAsync(string liveRoomUrl, CancellationToken cancellationToken)
    {
        await StartAsync(cancellationToken).ConfigureAwait(false);
        await _page!.GotoAsync(liveRoomUrl, new() { WaitUntil = WaitUntilState.DOMContentLoaded, Timeout = 60_000 })
            .WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Types the text into the chat input and presses Enter; if the input still holds text after
    /// three seconds, clicks the 发送 button beside it and waits again. Success means the input
    /// emptied. On failure the reason is kept in LastSendFailureReason and a page outline is saved
    /// as evidence.
    /// </summary>
    public async Task<bool> SendCommentAsync(string text, CancellationToken cancellationToken)
    {
        LastSendFailureReason = "";
        if (_page is not { IsClosed: false } page)
        {
            LastSendFailureReason = "小号浏览器未启动";
            return false;
        }

        string reason;
        try
        {
            var input = page.Locator(InputSelector).First;
            if (await input.CountAsync().WaitAsync(cancellationToken).ConfigureAwait(false) == 0)
            {
                reason = "未找到评论输入框";
            }
            else
            {
                await input.ClickAsync(new() { Timeout = 5_000 }).WaitAsync(cancellationToken).ConfigureAwait(false);
                await input.FillAsync(text, new() { Timeout = 5_000 }).WaitAsync(cancellationToken).ConfigureAwait(false);
                await input.PressAsync("Enter").WaitAsync(cancellationToken).ConfigureAwait(false);
                if (await WaitInputEmptyAsync(input, cancellationToken).ConfigureAwait(false)) return true;
                var sendButton = page.Locator(".webcast-chatroom___input-container").GetByText("发送", new() { Exact = true });
                if (await sendButton.CountAsync().WaitAsync(cancellationToken).ConfigureAwait(false) > 0)
                {
                    await sendButton.First.ClickAsync(new() { Timeout = 5_000 }).WaitAsync(cancellationToken).ConfigureAwait(false);
                    if (await WaitInputEmptyAsync(input, cancellationToken).ConfigureAwait(false)) return true;
                }
                reason = "评论未发出：输入框内容没有清空";
            }
        }
        catch (PlaywrightException ex)
        {
            reason = "评论发送失败：" + ex.Message;
        }

        LastSendFailureReason = reason;
        try
        {
            await new PageFailureEvidence(paths).CaptureAsync(page, "minor-send", reason).ConfigureAwait(false);
        }
        catch (PlaywrightException)
        {
            // A closed page leaves no evidence to take.
        }
        return false;
    }

    public Task<bool> ShowBrowserAsync() => ActOnWindowAsync(windowController.ShowAsync);

    public Task<bool> HideBrowserAsync() => ActOnWindowAsync(windowController.HideAsync);

    /// <summary>
    /// False while the browser is not running or when the window cannot be reached.
    /// </summary>
    private async Task<bool> ActOnWindowAsync(Func<IPage, Task> action)
    {
        if (_page is not { IsClosed: false } page) return false;
        try
        {
            await action(page).ConfigureAwait(false);
            return true;
        }
        catch (PlaywrightException)
        {
            return false;
        }
    }

    /// <summary>
    /// Closes the browser and Playwright; the profile stays on disk. Safe to call more than once.
    /// </summary>
    public async Task StopAsync()
    {
        var context = _context;
        var playwright = _playwright;
        _page = null;
        _context = null;
        _playwright = null;
        if (context is not null)
        {
            try
            {
                await context.CloseAsync().ConfigureAwait(false);
            }
            catch (PlaywrightException)
            {
                // The user already closed the window.
            }
        }
        playwright?.Dispose();
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    /// <summary>
    /// Polls for three seconds whether the input's value (or text, for an editable element) is
    /// empty.
    /// </summary>
    private static async Task<bool> WaitInputEmptyAsync(ILocator input, CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(3);
        do
        {
            var left = await input.EvaluateAsync<string>("el => (el.value ?? el.innerText ?? '').trim()")
                .WaitAsync(cancellationToken).ConfigureAwait(false);
            if (left.Length == 0) return true;
            await Task.Delay(200, cancellationToken).ConfigureAwait(false);
        } while (DateTimeOffset.UtcNow < deadline);
        return false;
    }
}
