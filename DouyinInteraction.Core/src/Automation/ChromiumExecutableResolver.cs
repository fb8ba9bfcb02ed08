/*
 * Finds a Chromium-based browser executable, preferring Microsoft Edge over Google Chrome, by
 * building one lazy stream of candidate paths and returning the first that exists on disk.
 * Candidates come in a fixed order: well-known install folders, then registry App Paths and
 * uninstall DisplayIcon values, then paths built from uninstall InstallLocation values, then each
 * PATH directory. Each candidate has its icon-index suffix and quotes removed, is
 * environment-expanded and made absolute, and is then de-duplicated. Because the stream is lazy,
 * later sources such as the registry or PATH are read only when no earlier candidate exists.
 */
using Microsoft.Win32;

namespace DouyinInteraction.Core.Automation;

public static class ChromiumExecutableResolver
{
    /// <summary>
    /// On non-Windows systems the registry sources yield nothing, so only the fixed folders and
    /// PATH are tried.
    /// </summary>
    public static string? ResolveSystemChromiumExecutablePath()
        => ResolveFirstExistingExecutable(
            GetCommonBrowserCandidates(),
            GetRegistryExecutableCandidates(),
            GetRegistryInstallDirectoryCandidates(),
            Environment.GetEnvironmentVariable("PATH") ?? string.Empty);

    public static string? ResolveBundledChromiumExecutablePath(string appDirectory) => null;

    /// <summary>
    /// Takes its sources as parameters, so the ordering and filtering work on any lists. Candidates
    /// that normalize to null or whitespace are dropped, and duplicates are compared ignoring case.
    /// The first path for which File.Exists is true wins, and null means none exist.
    /// </summary>
    internal static string? ResolveFirstExistingExecutable(
        IEnumerable<string?> directCandidates,
        IEnumerable<string?> registryExecutableCandidates,
        IEnumerable<string?> registryInstallDirectories,
        string pathEnvironment)
        => directCandidates
            .Concat(registryExecutableCandidates)
            .Concat(BuildExecutableCandidatesFromInstallDirectories(registryInstallDirectories))
            .Concat(BuildExecutableCandidatesFromPath(pathEnvironment))
            .Select(NormalizeExecutableCandidate)
            .Where(static candidate => !string.IsNullOrWhiteSpace(candidate))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(File.Exists);

    /// <summary>
    /// Edge locations come before Chrome ones, so a machine with both resolves to Edge here.
    /// </summary>
    private static IEnumerable<string?> GetCommonBrowserCandidates()
    {
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\Application\msedge.exe");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\Application\chrome.exe");
    }

    private static IEnumerable<string?> GetRegistryExecutableCandidates()
    {
        if (!OperatingSystem.IsWindows())
        {
            yield break;
        }

        // App Paths keys hold the executable in their default value and its folder in the Path
        // value. Both forms are yielded, and a relative default value is also joined to Path.
        foreach (var browserName in new[] { "msedge.exe", "chrome.exe" })
        {
            foreach (var key in OpenRegistrySubKeys($@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\{browserName}"))
            {
                using (key)
                {
                    var defaultValue = key.GetValue(null)?.ToString();
                    var pathValue = key.GetValue("Path")?.ToString();
                    yield return defaultValue;

                    if (!string.IsNullOrWhiteSpace(pathValue))
                    {
                        yield return Path.Combine(pathValue, browserName);
                        if (!string.IsNullOrWhiteSpace(defaultValue) && !Path.IsPathRooted(defaultValue))
                        {
                            yield return Path.Combine(pathValue, defaultValue);
                        }
                    }
                }
            }
        }

        // DisplayIcon values usually carry a trailing icon index after a comma, which is stripped
        // here.
        foreach (var key in OpenBrowserUninstallKeys())
        {
            using (key)
            {
                yield return StripDisplayIconArguments(key.GetValue("DisplayIcon")?.ToString());
            }
        }
    }

    private static IEnumerable<string?> GetRegistryInstallDirectoryCandidates()
    {
        if (!OperatingSystem.IsWindows())
        {
            yield break;
        }

        foreach (var key in OpenBrowserUninstallKeys())
        {
            using (key)
            {
                yield return key.GetValue("InstallLocation")?.ToString();
            }
        }
    }

    /// <summary>
    /// Each non-blank directory yields four guesses, covering executables placed directly in it or
    /// in an Application subfolder.
    /// </summary>
    private static IEnumerable<string> BuildExecutableCandidatesFromInstallDirectories(IEnumerable<string?> directories)
    {
        foreach (var directory in directories)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                continue;
            }

            yield return Path.Combine(directory, "msedge.exe");
            yield return Path.Combine(directory, "chrome.exe");
            yield return Path.Combine(directory, "Application", "msedge.exe");
            yield return Path.Combine(directory, "Application", "chrome.exe");
        }
    }

    private static IEnumerable<string> BuildExecutableCandidatesFromPath(string pathEnvironment)
    {
        if (string.IsNullOrWhiteSpace(pathEnvironment))
        {
            yield break;
        }

        // Blank and padded entries are removed, so a PATH of "C:\a; ;C:\b" gives candidates only
        // under C:\a and C:\b.
        foreach (var directory in pathEnvironment.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            yield return Path.Combine(directory, "msedge.exe");
            yield return Path.Combine(directory, "chrome.exe");
        }
    }

    /// <summary>
    /// The caller owns each returned key and must dispose it.
    /// </summary>
    private static IEnumerable<RegistryKey> OpenBrowserUninstallKeys()
    {
        foreach (var keyName in new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Microsoft Edge",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Google Chrome",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Microsoft Edge",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Google Chrome"
        })
        {
            foreach (var key in OpenRegistrySubKeys(keyName))
            {
                yield return key;
            }
        }
    }

    private static IEnumerable<RegistryKey> OpenRegistrySubKeys(string keyName)
    {
        // Each key name is tried in both hives and both registry views, so up to four handles can
        // come back for one name. Repeated paths they produce are removed later by de-duplication.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                var key = TryOpenRegistrySubKey(hive, view, keyName);
                if (key is not null)
                {
                    yield return key;
                }
            }
        }
    }

    /// <summary>
    /// Only the base key is disposed here, and the opened subkey goes to the caller, which disposes
    /// it. Any exception while opening, such as denied access, is treated as a missing key.
    /// </summary>
    private static RegistryKey? TryOpenRegistrySubKey(RegistryHive hive, RegistryView view, string keyName)
    {
        RegistryKey? baseKey = null;
        try
        {
            baseKey = RegistryKey.OpenBaseKey(hive, view);
            return baseKey.OpenSubKey(keyName);
        }
        catch
        {
            return null;
        }
        finally
        {
            baseKey?.Dispose();
        }
    }

    /// <summary>
    /// Returns null for blank input, for values that strip to nothing, and when expansion or
    /// GetFullPath throws on an invalid path. A relative result is resolved against the current
    /// directory.
    /// </summary>
    private static string? NormalizeExecutableCandidate(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return null;
        }

        var normalized = StripDisplayIconArguments(candidate);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        try
        {
            var expanded = Environment.ExpandEnvironmentVariables(normalized);
            return Path.GetFullPath(expanded);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Example: "C:\Edge\msedge.exe",0 first loses its leading quote. The comma at a positive index
    /// then cuts off ,0, and trimming removes the remaining trailing quote, giving
    /// C:\Edge\msedge.exe.
    /// </summary>
    private static string? StripDisplayIconArguments(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim().Trim('"');
        var comma = normalized.IndexOf(',');
        if (comma > 0)
        {
            normalized = normalized[..comma].Trim().Trim('"');
        }

        return normalized;
    }
}
