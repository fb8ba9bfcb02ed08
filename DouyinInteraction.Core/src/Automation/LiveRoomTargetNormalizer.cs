using System.Text.RegularExpressions;

namespace DouyinInteraction.Core.Automation;

public static partial class LiveRoomTargetNormalizer
{
    /// <summary>
    /// Turns what a user pastes or a status reply gives into the audience address of a live room:
    /// a live.douyin.com address with a numeric room keeps only that number, "room_id=&lt;digits&gt;"
    /// (bare or inside an address) becomes that room's address, any other https address found in
    /// the text is kept as it is, and everything else gives "".
    /// </summary>
    public static string NormalizeAudienceUrl(string? value)
    {
        var text = (value ?? "").Trim();
        if (text.Length == 0) return "";
        var roomId = RoomIdPattern().Match(text);
        if (roomId.Success) return $"https://live.douyin.com/{roomId.Groups[1].Value}";
        var link = LinkPattern().Match(text);
        if (!link.Success || !Uri.TryCreate(link.Value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return "";
        var desktop = DouyinLocalLiveRoomTarget.NormalizeResolvedDesktopUrl(uri.GetLeftPart(UriPartial.Path));
        return desktop.Length > 0 ? desktop : uri.AbsoluteUri;
    }

    [GeneratedRegex(@"(?:^|[?&\s])room_id=(\d{5,})(?:$|[&#\s])")]
    private static partial Regex RoomIdPattern();

    [GeneratedRegex(@"https://[^\s""'<>，。]+", RegexOptions.IgnoreCase)]
    private static partial Regex LinkPattern();
}
