/*
 * Defines the data used to check for application updates. The options record gives the manifest
 * location, the running version, a PEM public key and the updater and restart paths. A check
 * yields a result record whose static factories fix the status and a user-facing message; only the
 * update-available case carries the manifest. The manifest maps snake_case JSON fields onto
 * properties, and JSON fields that are absent keep their empty-string defaults rather than
 * becoming null.
 */
using System.Text.Json.Serialization;

namespace DouyinInteraction.Core.Updates;

/// <summary>更新服务需要的运行配置。</summary>
public sealed record UpdateServiceOptions(
    string ManifestUrl,
    string CurrentVersion,
    string PublicKeyPem,
    string AppDirectory,
    string UpdaterPath,
    string RestartExePath,
    string? DataRootDirectory = null,
    string? LicenseCachePath = null);

/// <summary>检查更新的结果。</summary>
public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    string Message,
    string CurrentVersion,
    UpdateManifest? Manifest = null)
{
    public static UpdateCheckResult NotConfigured(string currentVersion) =>
        new(UpdateCheckStatus.NotConfigured, "更新配置未设置", currentVersion);

    public static UpdateCheckResult UpToDate(string currentVersion) =>
        new(UpdateCheckStatus.UpToDate, "当前已是最新版", currentVersion);

    /// <summary>
    /// Of all the factories, this is the only one that attaches a manifest, so callers can read
    /// Manifest safely only for UpdateAvailable.
    /// </summary>
    public static UpdateCheckResult UpdateAvailable(string currentVersion, UpdateManifest manifest) =>
        new(UpdateCheckStatus.UpdateAvailable, "发现新版本", currentVersion, manifest);

    /// <summary>
    /// The message comes from the caller, unlike the fixed messages of the other factories.
    /// </summary>
    public static UpdateCheckResult Invalid(string currentVersion, string message) =>
        new(UpdateCheckStatus.InvalidManifest, message, currentVersion);

    public static UpdateCheckResult NetworkError(string currentVersion) =>
        new(UpdateCheckStatus.NetworkError, "检查更新失败，请稍后再试", currentVersion);
}

/// <summary>更新清单。</summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("package_url")]
    public string PackageUrl { get; set; } = "";

    [JsonPropertyName("package_sha256")]
    public string PackageSha256 { get; set; } = "";

    [JsonPropertyName("package_size")]
    public long PackageSize { get; set; }

    [JsonPropertyName("release_notes")]
    public string ReleaseNotes { get; set; } = "";

    [JsonPropertyName("required")]
    public bool Required { get; set; }

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";

    /// <summary>
    /// If the field is absent, this holds the default DateTimeOffset value.
    /// </summary>
    [JsonPropertyName("published_at")]
    public DateTimeOffset PublishedAt { get; set; }
}
