/*
 * Lists the places where an installation may have left licence caches and turns them into recovery
 * candidates by decrypting each one. ForInstallation returns fixed locations under the root, two
 * for each available platform, and the legacy global path only when it lies inside the root. The
 * recovery source loads each distinct location except the canonical cache, logs a probe line for
 * each, and keeps, in list order, only the states that carry a token.
 */
using DouyinInteraction.Core.Platforms;

namespace DouyinInteraction.Core.Licensing;

/// <summary>授权状态来自服务端验签，不能因本机某个旧 token 校验通过而波及其他主体。</summary>
public sealed record LicenseCacheLocation(string Label, string Path);
public sealed record LicenseRecoveryCandidate(string SourceLabel, LicenseState State);

public static class LicenseCacheLocations
{
    public static IReadOnlyList<LicenseCacheLocation> ForInstallation(
        string root, string? legacyGlobalPath = null)
    {
        // The root is normalised so that the containment check below compares full paths.
        root = Path.GetFullPath(root);
        var locations = new List<LicenseCacheLocation>
        {
            new("current-shared", Path.Combine(root, "app_data", "license.dat")),
            new("last-atomic-save", Path.Combine(root, "app_data", "license.dat.bak")),
            new("before-auto-update", Path.Combine(root, "app_data", "license.dat.update-backup")),
            new("legacy-root", Path.Combine(root, "license.dat")),
        };
        foreach (var platform in PlatformDescriptor.All.Where(platform => platform.IsAvailable))
        {
            locations.Add(new(
                $"legacy-platform-{platform.DirectoryName}",
                Path.Combine(root, "platforms", platform.DirectoryName, "license.dat")));
            locations.Add(new(
                $"platform-cache-{platform.DirectoryName}",
                Path.Combine(root, "app_data", "platforms", platform.DirectoryName, "license.dat")));
        }
        if (legacyGlobalPath is not null)
        {
            var fullPath = Path.GetFullPath(legacyGlobalPath);
            // The separator is appended so that a sibling folder such as "C:\app2" does not pass
            // for the root "C:\app"; the root path itself is excluded too.
            if (fullPath.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
                locations.Add(new("legacy-global", Path.GetFullPath(legacyGlobalPath)));
        }
        return locations;
    }
}

public sealed class DpapiLicenseRecoverySource(
    string canonicalPath,
    IReadOnlyList<LicenseCacheLocation> locations,
    Action<string>? log = null) : ILicenseRecoverySource
{
    public async Task<IReadOnlyList<LicenseRecoveryCandidate>> LoadCandidatesAsync(
        CancellationToken cancellationToken)
    {
        var candidates = new List<LicenseRecoveryCandidate>();
        // DistinctBy keeps the first occurrence, so when two labels resolve to the same file, the
        // earlier label is the one kept.
        foreach (var location in locations.DistinctBy(
            location => Path.GetFullPath(location.Path), StringComparer.OrdinalIgnoreCase))
        {
            // The canonical cache is skipped because it is the file the main store already loads.
            if (string.Equals(Path.GetFullPath(location.Path), Path.GetFullPath(canonicalPath),
                StringComparison.OrdinalIgnoreCase)) continue;
            cancellationToken.ThrowIfCancellationRequested();
            var state = await new DpapiLicenseStore(location.Path)
                .LoadAsync(cancellationToken).ConfigureAwait(false);
            // A throwing logger is ignored so that probing goes on to the next location.
            try { log?.Invoke($"CacheProbe source={location.Label}; result={state.LastReason}; credentialPresent={!string.IsNullOrWhiteSpace(state.Token)}; expires={state.ExpiresAt:O}"); }
            catch { }
            // Only tokenless states are dropped; an expired token is still offered, and the server
            // decides whether it counts.
            if (!string.IsNullOrWhiteSpace(state.Token))
                candidates.Add(new(location.Label, state));
        }
        return candidates;
    }
}
