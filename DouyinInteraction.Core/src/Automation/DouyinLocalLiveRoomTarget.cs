/*
 * Turns live-room information into normalized live.douyin.com URLs, taken either from a resolved
 * desktop URL or from a JSON status response.
 */
using System.Text.Json;

namespace DouyinInteraction.Core.Automation;

internal static class DouyinLocalLiveRoomTarget
{
    public const string StatusPath = "/data/life/live/status/";

    public static string NormalizeResolvedDesktopUrl(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.Host.Equals("live.douyin.com", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        var id = uri.AbsolutePath.Trim('/');
        if (id.Length < 5 || !id.All(char.IsAsciiDigit))
        {
            return "";
        }

        return $"https://live.douyin.com/{id}";
    }

    /// <summary>
    /// Returns null for invalid JSON, a wrong shape or a status_code other than 0. Returns an empty
    /// string when data.status is not 1 or room_id is missing or shorter than eight digits.
    /// Otherwise returns the audience URL built from room_id.
    /// </summary>
    public static string? FromStatusResponse(string payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("status_code", out var code) ||
                code.ValueKind != JsonValueKind.Number ||
                !code.TryGetInt32(out var statusCode) ||
                statusCode != 0 ||
                !root.TryGetProperty("data", out var data) ||
                data.ValueKind != JsonValueKind.Object ||
                !data.TryGetProperty("status", out var broadcastStatus) ||
                broadcastStatus.ValueKind != JsonValueKind.Number ||
                !broadcastStatus.TryGetInt32(out var status))
            {
                return null;
            }

            if (status != 1 || !data.TryGetProperty("room_id", out var roomId))
            {
                return "";
            }

            // A negative or fractional numeric room_id fails the digit check below.
            var id = roomId.ValueKind switch
            {
                JsonValueKind.String => roomId.GetString()?.Trim() ?? "",
                JsonValueKind.Number => roomId.GetRawText(),
                _ => ""
            };
            return id.Length >= 8 && id.All(char.IsAsciiDigit)
                ? LiveRoomTargetNormalizer.NormalizeAudienceUrl($"room_id={id}")
                : "";
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
