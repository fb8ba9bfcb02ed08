/*
 * Decides from a browser snapshot (URL, page text, button texts and input placeholders) whether a
 * platform session counts as logged in, needs a login refresh, or shows an expired live screen.
 * The two Douyin kinds use their own checks: the URL must match a known host or path, and
 * whitespace-stripped page text is searched for fixed hint phrases. Other platforms are judged
 * only by comparing the current URL with the descriptor's login URL. The phrase matching relies on
 * NormalizeText and ContainsAny.
 */
using DouyinInteraction.Core.Platforms;

namespace DouyinInteraction.Core.Automation;

internal static class PlatformLoginDetector
{
    /// <summary>
    /// Hint phrases are matched after whitespace is removed from both hint and page text, so their
    /// internal spacing does not matter.
    /// </summary>
    private static readonly string[] DouyinLocalLoginHints =
    [
        "扫码登录",
        "手机号登录",
        "密码登录",
        "请输入手机号",
        "获取验证码",
        "登录抖音来客",
        "请登录"
    ];

    private static readonly string[] DouyinLocalConsoleHints =
    [
        "直播管理",
        "直播间",
        "门店经营",
        "团购活动",
        "账号中心",
        "经营数据",
        "营销中心",
        "订单管理"
    ];

    private static readonly string[] DouyinLocalUnauthorizedHints =
    [
        "无权限访问",
        "系统初始化失败",
        "重新登录"
    ];

    private static readonly string[] DouyinEcommerceLoggedOutHints =
    [
        "登录状态已失效",
        "系统已自动唤起保护机制",
        "重新登录",
        "扫码登录",
        "手机号登录",
        "请登录"
    ];

    private static readonly string[] DouyinEcommerceRefreshHints =
    [
        "登录状态已失效",
        "系统已自动唤起保护机制"
    ];

    private static readonly string[] LiveScreenExpiredHints =
    [
        "当前账号类型不支持访问直播大屏",
        "登录状态已过期",
        "登录状态已失效",
        "请重新登录"
    ];

    /// <summary>
    /// Any platform kind other than the two Douyin kinds falls through to the URL-only generic
    /// check.
    /// </summary>
    public static bool IsLoggedIn(PlatformDescriptor platform, BrowserLoginSnapshot snapshot)
    {
        return platform.Kind switch
        {
            PlatformKind.DouyinEcommerce => IsDouyinEcommerceLoggedIn(snapshot),
            PlatformKind.DouyinLocal => IsDouyinLocalLoggedIn(snapshot),
            _ => IsGenericPlatformLoggedIn(platform, snapshot)
        };
    }

    /// <summary>
    /// True only on the buyin host, and only when one of the refresh hints appears; other platform
    /// kinds always return false.
    /// </summary>
    public static bool NeedsLoginRefresh(PlatformDescriptor platform, BrowserLoginSnapshot snapshot)
    {
        if (platform.Kind != PlatformKind.DouyinEcommerce || !snapshot.Url.Contains("buyin.jinritemai.com", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Page text, button texts and placeholders are joined into one string, so a hint can match
        // in any of them.
        var haystack = NormalizeText(snapshot.PageText + " " + string.Join(' ', snapshot.ButtonTexts) + " " + string.Join(' ', snapshot.InputPlaceholders));
        return ContainsAny(haystack, DouyinEcommerceRefreshHints);
    }

    public static bool IsExpiredLiveScreen(PlatformDescriptor platform, BrowserLoginSnapshot snapshot)
    {
        if (platform.Kind != PlatformKind.DouyinEcommerce || !snapshot.Url.Contains("compass.jinritemai.com/screen/live/talent", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var haystack = NormalizeText(snapshot.PageText + " " + string.Join(' ', snapshot.ButtonTexts) + " " + string.Join(' ', snapshot.InputPlaceholders));
        return ContainsAny(haystack, LiveScreenExpiredHints);
    }

    private static bool IsDouyinEcommerceLoggedIn(BrowserLoginSnapshot snapshot)
    {
        var haystack = NormalizeText(snapshot.PageText + " " + string.Join(' ', snapshot.ButtonTexts) + " " + string.Join(' ', snapshot.InputPlaceholders));
        // A logged-out hint overrides the URL, so a dashboard page that shows one is still
        // reported as logged out.
        if (ContainsAny(haystack, DouyinEcommerceLoggedOutHints))
        {
            return false;
        }

        // The URL is lower-cased first because the ordinal Contains checks below are
        // case-sensitive.
        var url = snapshot.Url.Trim().ToLowerInvariant();
        return url.Contains("buyin.jinritemai.com/dashboard", StringComparison.Ordinal)
               || url.Contains("buyin.jinritemai.com/mpa/dashboard", StringComparison.Ordinal)
               || url.Contains("buyin.jinritemai.com/dashboard/live/control", StringComparison.Ordinal);
    }

    private static bool IsDouyinLocalLoggedIn(BrowserLoginSnapshot snapshot)
    {
        // A relative or unparsable URL, or any host other than eos.douyin.com, is never treated as
        // logged in.
        if (!Uri.TryCreate(snapshot.Url.Trim(), UriKind.Absolute, out var uri) ||
            !uri.Host.Equals("eos.douyin.com", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var haystack = NormalizeText(snapshot.PageText + " " + string.Join(' ', snapshot.ButtonTexts) + " " + string.Join(' ', snapshot.InputPlaceholders));
        // The order of checks decides ties: unauthorized hints beat console hints, and console
        // hints beat a login path. For example, a /livesite/login page showing a console hint
        // returns true.
        if (ContainsAny(haystack, DouyinLocalUnauthorizedHints))
        {
            return false;
        }

        if (ContainsAny(haystack, DouyinLocalConsoleHints))
        {
            return true;
        }

        if (uri.AbsolutePath.Contains("/livesite/login", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // On a page with none of the hint sets, the result is true.
        return !ContainsAny(haystack, DouyinLocalLoginHints);
    }

    private static bool IsGenericPlatformLoggedIn(PlatformDescriptor platform, BrowserLoginSnapshot snapshot)
    {
        if (!Uri.TryCreate(snapshot.Url.Trim(), UriKind.Absolute, out var current) ||
            !Uri.TryCreate(platform.LoginUrl, UriKind.Absolute, out var login))
        {
            return false;
        }

        return current.Host.Equals(login.Host, StringComparison.OrdinalIgnoreCase)
               && !current.AbsolutePath.Equals(login.AbsolutePath, StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsAny(string text, IEnumerable<string> hints)
    {
        // Matching is ordinal and case-sensitive; each hint is normalized on every call.
        return hints.Any(hint => text.Contains(NormalizeText(hint), StringComparison.Ordinal));
    }

    /// <summary>
    /// Null or whitespace-only input becomes an empty string. Otherwise every whitespace character
    /// is removed, so "a b\nc" becomes "abc".
    /// </summary>
    private static string NormalizeText(string text)
    {
        return string.IsNullOrWhiteSpace(text)
            ? string.Empty
            : new string(text.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
    }
}
