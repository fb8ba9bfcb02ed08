using System.IO;
using System.Text.Json;

namespace DouyinInteraction.App;

/// <summary>
/// Server addresses and public keys, read from appsettings.json beside the executable. An empty key
/// makes every signed reply fail its check, so nothing is authorised or installed without one.
/// </summary>
internal sealed record AppSettings(
    string LicenseServerUrl = "",
    string LicensePublicKeyPem = "",
    string RenewalServerUrl = "",
    string RenewalPublicKeyPem = "",
    string UpdateManifestUrl = "",
    string UpdatePublicKeyPem = "")
{
    public const string FileName = "appsettings.json";

    public static AppSettings Load(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new() : new();
}
