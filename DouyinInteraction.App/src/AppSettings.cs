using System.IO;
using System.Text.Json;

namespace DouyinInteraction.App;

/// <summary>
/// Server addresses, read from appsettings.json beside the executable.
/// </summary>
internal sealed record AppSettings(
    string LicenseServerUrl = "",
    string RenewalServerUrl = "",
    string UpdateManifestUrl = "")
{
    public const string FileName = "appsettings.json";

    public static AppSettings Load(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new() : new();
}

internal static class ServerPublicKeys
{
    // The servers' public keys are built into the program; an empty key trusts no answer.
    public const string LicensePem = "";
    public const string RenewalPem = "";
    public const string UpdatePem = "";
}
