/*
 * Checks for application updates and launches them from a signed JSON manifest. CheckAsync
 * downloads the manifest over https, compares versions, validates the package fields and verifies
 * an RSA signature over a canonical text payload. StartUpdateAsync backs up the license cache,
 * re-verifies the manifest, copies the updater files into a fresh folder, writes the manifest
 * there as update-request.json and starts the copied executable with the app directory, the
 * current process id and the restart path. Most failures come back as result values or false
 * rather than exceptions, and cancellation propagates.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using DouyinInteraction.Core.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace DouyinInteraction.Core.Updates;

public static class UpdateManifestSignature
{
    /// <summary>
    /// The payload is seven key=value lines joined by LF, with no trailing newline. The version and
    /// URL are trimmed, with null becoming empty. The hash is trimmed and lowercased, CRLF in the
    /// notes becomes LF, the publish time is converted to UTC in round-trip format, and Required's
    /// text is lowercased. A signer must reproduce this text byte for byte.
    /// </summary>
    public static string BuildPayload(UpdateManifest manifest) => string.Join(
        '\n',
        $"version={manifest.Version?.Trim()}",
        $"package_url={manifest.PackageUrl?.Trim()}",
        $"package_sha256={(manifest.PackageSha256 ?? "").Trim().ToLowerInvariant()}",
        $"package_size={manifest.PackageSize}",
        $"release_notes={(manifest.ReleaseNotes ?? "").Replace("\r\n", "\n", StringComparison.Ordinal)}",
        $"published_at={manifest.PublishedAt.ToUniversalTime():O}",
        $"required={manifest.Required.ToString().ToLowerInvariant()}");

    public static bool Verify(UpdateManifest manifest, string? publicKeyPem)
    {
        // A missing public key or a missing signature counts as unverified.
        if (string.IsNullOrWhiteSpace(publicKeyPem) || string.IsNullOrWhiteSpace(manifest.Signature)) return false;
        // A bad PEM, malformed base64 or any crypto error also returns false, so callers only ever
        // get a boolean.
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem.AsSpan());
            // Verifies an RSA PKCS#1 v1.5 signature with SHA-256 over the UTF-8 bytes of the
            // payload.
            return rsa.VerifyData(
                Encoding.UTF8.GetBytes(BuildPayload(manifest)),
                Convert.FromBase64String(manifest.Signature.Trim()),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }
}

public sealed class UpdateProcessLauncher : IUpdateProcessLauncher
{
    public bool Start(string fileName, string arguments, string workingDirectory)
    {
        try
        {
            // The Process handle is disposed immediately, so nothing tracks the started updater.
            // true means only that the start call did not throw.
            Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = workingDirectory,
                UseShellExecute = false
            })?.Dispose();
            return true;
        }
        catch { return false; }
    }
}

public sealed class AppUpdateService : IUpdateService
{
    private readonly HttpClient _httpClient;
    private readonly UpdateServiceOptions _options;
    private readonly IUpdateProcessLauncher _launcher;

    public AppUpdateService(HttpClient httpClient, UpdateServiceOptions options, IUpdateProcessLauncher? launcher = null)
    {
        _httpClient = httpClient;
        _options = options;
        _launcher = launcher ?? new UpdateProcessLauncher();
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        // Only an absolute https manifest URL counts as configured; anything else returns
        // NotConfigured without making a request.
        if (!Uri.TryCreate(_options.ManifestUrl, UriKind.Absolute, out var manifestUri) || !string.Equals(manifestUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return UpdateCheckResult.NotConfigured(_options.CurrentVersion);
        UpdateManifest? manifest;
        // Cancellation by this token propagates. JSON errors are reported as format errors, and
        // any other exception, including a cancellation not caused by this token, is reported as a
        // network error.
        try { manifest = await _httpClient.GetFromJsonAsync<UpdateManifest>(manifestUri, cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (JsonException) { return UpdateCheckResult.Invalid(_options.CurrentVersion, "更新文件格式异常"); }
        catch { return UpdateCheckResult.NetworkError(_options.CurrentVersion); }
        if (manifest is null || !IsStructurallyValid(manifest)) return UpdateCheckResult.Invalid(_options.CurrentVersion, "更新文件格式异常");
        // The version is compared before the package fields and the signature are checked, so an
        // up-to-date manifest is never verified. Version compares numerically: with current 1.9.0,
        // remote 1.10.0 is newer, while remote 1.9.0 returns UpToDate.
        if (!IsRemoteNewer(_options.CurrentVersion, manifest.Version)) return UpdateCheckResult.UpToDate(_options.CurrentVersion);
        if (!HasPackageMetadata(manifest)) return UpdateCheckResult.Invalid(_options.CurrentVersion, "更新文件格式异常");
        if (!UpdateManifestSignature.Verify(manifest, _options.PublicKeyPem))
            return UpdateCheckResult.Invalid(_options.CurrentVersion, "更新文件校验失败");
        return UpdateCheckResult.UpdateAvailable(_options.CurrentVersion, manifest);
    }

    public async Task<bool> StartUpdateAsync(UpdateManifest manifest, CancellationToken cancellationToken)
    {
        // Returns false without doing anything if the manifest is null or the configured updater
        // file is missing.
        if (manifest is null || !File.Exists(_options.UpdaterPath)) return false;
        string dataDirectory;
        try
        {
            dataDirectory = _options.DataRootDirectory ?? AppDataLocation.Resolve(_options.AppDirectory).RootDirectory;
            var sourceCache = _options.LicenseCachePath ?? Path.Combine(dataDirectory, "app_data", "license.dat");
            // The license backup runs before the manifest is re-checked. IO, permission and
            // security failures here return false, while cancellation propagates.
            await BackupLicenseForUpdateAsync(sourceCache, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
        // The manifest arrives here as a parameter, so it is checked again with the same rules
        // CheckAsync applies.
        if (!IsStructurallyValid(manifest) || !HasPackageMetadata(manifest) || !UpdateManifestSignature.Verify(manifest, _options.PublicKeyPem))
            return false;

        // A new GUID-named folder for each run, so the updater is launched from a copy rather than
        // from its source folder.
        var tempDir = Path.Combine(_options.AppDirectory, "app_data", "updates", "runner-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        // An empty string means no .exe was copied, so nothing can be launched.
        var tempUpdaterPath = CopyUpdaterFiles(tempDir);
        if (tempUpdaterPath.Length == 0) return false;
        await File.WriteAllTextAsync(Path.Combine(tempDir, "update-request.json"), JsonSerializer.Serialize(manifest), cancellationToken).ConfigureAwait(false);
        // The two paths are quoted and the process id is passed unquoted.
        var arguments = string.Join(" ",
            "--app-dir", Quote(_options.AppDirectory),
            "--pid", Environment.ProcessId.ToString(),
            "--restart-exe", Quote(_options.RestartExePath));
        return _launcher.Start(tempUpdaterPath, arguments, tempDir);
    }

    /// <summary>
    /// A missing file or folder, or an empty cache, means there is nothing to back up. Otherwise
    /// the bytes go to the same path with .update-backup appended, through AtomicLicenseCacheFile.
    /// </summary>
    private static async Task BackupLicenseForUpdateAsync(string cachePath, CancellationToken cancellationToken)
    {
        byte[] cache;
        try { cache = await File.ReadAllBytesAsync(cachePath, cancellationToken).ConfigureAwait(false); }
        catch (FileNotFoundException) { return; }
        catch (DirectoryNotFoundException) { return; }
        if (cache.Length == 0) return;
        await Licensing.AtomicLicenseCacheFile.WriteAsync($"{cachePath}.update-backup", cache, cancellationToken).ConfigureAwait(false);
    }

    private string CopyUpdaterFiles(string tempDir)
    {
        var sourceDir = Path.GetDirectoryName(_options.UpdaterPath);
        if (sourceDir is null) return "";
        var copiedUpdaterPath = "";
        // Copies every top-level file whose name matches update.*; if several .exe files match,
        // the last one enumerated becomes the launch target.
        foreach (var source in Directory.EnumerateFiles(sourceDir, "update.*", SearchOption.TopDirectoryOnly))
        {
            var target = Path.Combine(tempDir, Path.GetFileName(source));
            File.Copy(source, target, overwrite: true);
            if (Path.GetExtension(source).Equals(".exe", StringComparison.OrdinalIgnoreCase)) copiedUpdaterPath = target;
        }
        return copiedUpdaterPath;
    }

    private static bool IsStructurallyValid(UpdateManifest manifest)
    {
        return Version.TryParse(manifest.Version, out _);
    }

    private static bool HasPackageMetadata(UpdateManifest manifest)
    {
        // The package URL is optional, but when present it must be absolute https. The size must
        // be positive and the hash exactly 64 hex characters, in either case; a null hash (JSON
        // null) fails the check.
        if (!string.IsNullOrWhiteSpace(manifest.PackageUrl) &&
            (!Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out var packageUri) ||
             !string.Equals(packageUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
            return false;
        return manifest.PackageSize > 0 &&
               manifest.PackageSha256?.Length == 64 &&
               manifest.PackageSha256.All(IsHex);
    }

    /// <summary>
    /// If either version fails to parse, the remote is treated as not newer.
    /// </summary>
    private static bool IsRemoteNewer(string current, string remote)
    {
        if (!Version.TryParse(current, out var currentVersion) || !Version.TryParse(remote, out var remoteVersion)) return false;
        return remoteVersion > currentVersion;
    }

    private static bool IsHex(char value) => value is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes inner quotes; backslashes already in
    /// the value are left as they are.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
}
