/*
 * Turns a LicenseState into web-style JSON, encrypts it with DPAPI for the current user, and
 * writes it through AtomicLicenseCacheFile; loading runs the steps in reverse and gives each
 * failing stage its own LastReason code.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DouyinInteraction.Core.Licensing;

/// <summary>
/// The licence cache file, encrypted for the current Windows user with DPAPI. A load never throws
/// for a bad file: it returns an empty state whose LastReason says what went wrong.
/// </summary>
public sealed class DpapiLicenseStore(string path) : ILicenseStore
{
    /// <summary>
    /// Passed to both Protect and Unprotect; a cache written with other entropy fails to decrypt
    /// and loads as license_cache_decrypt_failed.
    /// </summary>
    private static readonly byte[] Entropy = "DouyinInteraction.LicenseCache.v1"u8.ToArray();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public string Path { get; } = System.IO.Path.GetFullPath(path);

    public async Task<LicenseState> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(Path)) return new LicenseState(LastReason: "license_file_missing");
        byte[] encrypted;
        try
        {
            encrypted = await File.ReadAllBytesAsync(Path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return new LicenseState(LastReason: "license_file_unreadable");
        }

        byte[] plain;
        try
        {
            // CurrentUser scope means a file copied from another Windows user or machine throws
            // CryptographicException here.
            plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            return new LicenseState(LastReason: "license_cache_decrypt_failed");
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Any other failure except cancellation is returned as a reason rather than thrown.
            return new LicenseState(LastReason: "license_cache_read_failed");
        }

        try
        {
            // A file holding the JSON literal null deserializes to null and counts as invalid.
            return JsonSerializer.Deserialize<LicenseState>(plain, JsonOptions)
                ?? new LicenseState(LastReason: "license_cache_invalid");
        }
        catch (JsonException)
        {
            return new LicenseState(LastReason: "license_cache_invalid");
        }
    }

    public async Task SaveAsync(LicenseState state, CancellationToken cancellationToken)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
        var encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        // The encrypted bytes are swapped in whole, so a failed save leaves the previous cache
        // readable.
        await AtomicLicenseCacheFile.WriteAsync(Path, encrypted, cancellationToken).ConfigureAwait(false);
    }
}
