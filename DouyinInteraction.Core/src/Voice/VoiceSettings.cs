/*
 * Holds the voice reply and command settings records and derives a stable key from a reply rule's
 * content.
 */
namespace DouyinInteraction.Core.Voice;

public sealed record VoiceReplyBinding(string RuleKey, VoiceReplyMode Mode, string AudioFile, string AudioName = "");

public sealed record VoiceCommandRule(
    string Id,
    string Name,
    string[] Examples,
    string AudioFile,
    bool Enabled = true,
    int CooldownSeconds = 30,
    string AudioName = "");

public sealed record VoiceSettings
{
    public bool ReplyEnabled { get; init; }
    public bool CommandsEnabled { get; init; }
    public string InputDeviceId { get; init; } = "";
    public string OutputDeviceId { get; init; } = "";
    public float Volume { get; init; } = 0.8f;
    public VoiceReplyBinding[] Replies { get; init; } = [];
    public VoiceCommandRule[] Commands { get; init; } = [];
}

public static class VoiceRuleKey
{
    /// <summary>
    /// Returns uppercase hex SHA-256 of JSON holding the intent and the normalized keyword and
    /// example lists. Rules differing only in case, surrounding whitespace, order or duplicates get
    /// the same key, and null Examples counts as empty.
    /// </summary>
    public static string For(Models.ReplyRule rule)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(new
        {
            rule.Intent,
            Keywords = Normalize(rule.Keywords),
            Examples = Normalize(rule.Examples ?? [])
        });
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// Example: [" B", "a", "b", ""] becomes ["a", "b"].
    /// </summary>
    internal static string[] Normalize(IEnumerable<string> values) =>
        [.. values.Select(v => v.Trim().ToLowerInvariant()).Where(v => v.Length > 0).Distinct().Order(StringComparer.Ordinal)];
}
