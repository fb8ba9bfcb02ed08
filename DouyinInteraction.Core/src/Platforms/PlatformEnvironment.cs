/*
 * Builds one platform's environment inside a workspace: a platform-specific data directory, a
 * license file shared by all platforms under app_data, and a session id that depends only on the
 * workspace path.
 */
using System.Security.Cryptography;
using System.Text;
using DouyinInteraction.Core.Configuration;

namespace DouyinInteraction.Core.Platforms;

public sealed record PlatformEnvironment(
    PlatformDescriptor Platform,
    AppPaths Paths,
    string LicenseFile,
    string SessionId)
{
    public static PlatformEnvironment Create(string workspaceRoot, PlatformKind kind)
    {
        var platform = PlatformDescriptor.FromKind(kind);
        var appData = Path.Combine(workspaceRoot, "app_data");
        var platformDirectory = Path.Combine(appData, "platforms", platform.DirectoryName);
        var licenseFile = Path.Combine(appData, "license.dat");
        // Only app_data itself is created here; the platform subdirectory is passed on as a path.
        Directory.CreateDirectory(appData);
        return new PlatformEnvironment(platform, new AppPaths(platformDirectory), licenseFile, CreateDirectorySessionId(workspaceRoot));
    }

    public static string CreateDirectorySessionId(string workspaceRoot)
    {
        // Trimming trailing separators and uppercasing make "C:\ws\" and "c:\WS" produce the same
        // id.
        var normalized = Path.GetFullPath(workspaceRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant();
        // Keeps 32 of the 64 hex digits, so the id is "dir-" followed by 32 lowercase hex
        // characters.
        return $"dir-{hash[..32]}";
    }
}
