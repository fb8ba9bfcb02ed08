/*
 * Brings each available platform's config, script, reply and runtime-log files, browser profile
 * folder and minor-accounts folder from older locations into the paths that
 * PlatformEnvironment.Create returns, then copies the root license.dat into app_data. Nothing that
 * already exists at a target is overwritten, so running it again only fills gaps. The result is
 * true when at least one file or folder was copied.
 */
namespace DouyinInteraction.Core.Platforms;

public static class PlatformEnvironmentMigrator
{
    public static bool MigrateLegacyDouyinEcommerceIfNeeded(string workspaceRoot)
    {
        var changed = false;
        var appData = Path.Combine(workspaceRoot, "app_data");
        // Platforms whose IsAvailable is false get no migration at all.
        foreach (var platform in PlatformDescriptor.All.Where(platform => platform.IsAvailable))
        {
            var paths = PlatformEnvironment.Create(workspaceRoot, platform.Kind).Paths;
            // Sources are tried in the order yielded, and a copy is skipped once its target
            // exists, so the first source holding a file wins. For DouyinEcommerce that means
            // app_data, then the workspace root, then its platforms folder.
            foreach (var source in LegacySourceRoots(workspaceRoot, platform))
            {
                // The |= keeps trying every later source after one copy succeeds, so files missing
                // from the first source can still come from another.
                changed |= CopyPlatformDataIfMissing(source, paths);
            }
        }

        var targetLicense = Path.Combine(appData, "license.dat");
        // The root license.dat is copied, not moved, so the original stays in place.
        changed |= CopyFileIfMissing(Path.Combine(workspaceRoot, "license.dat"), targetLicense);
        return changed;
    }

    private static IEnumerable<string> LegacySourceRoots(string workspaceRoot, PlatformDescriptor platform)
    {
        if (platform.Kind == PlatformKind.DouyinEcommerce)
        {
            yield return Path.Combine(workspaceRoot, "app_data");
            yield return workspaceRoot;
        }
        // Every platform, DouyinEcommerce included, ends with platforms/<DirectoryName> as its
        // last candidate.
        yield return Path.Combine(workspaceRoot, "platforms", platform.DirectoryName);
    }

    private static bool CopyPlatformDataIfMissing(string sourceRoot, Configuration.AppPaths targetPaths)
    {
        var changed = false;
        // The legacy file name is taken from the new target path, so a source file is only found
        // if it already has the same name.
        changed |= CopyFileIfMissing(Path.Combine(sourceRoot, Path.GetFileName(targetPaths.ConfigFile)), targetPaths.ConfigFile);
        changed |= CopyFileIfMissing(Path.Combine(sourceRoot, Path.GetFileName(targetPaths.ScriptFile)), targetPaths.ScriptFile);
        changed |= CopyFileIfMissing(Path.Combine(sourceRoot, Path.GetFileName(targetPaths.ReplyFile)), targetPaths.ReplyFile);
        changed |= CopyFileIfMissing(Path.Combine(sourceRoot, Path.GetFileName(targetPaths.RuntimeLogFile)), targetPaths.RuntimeLogFile);
        changed |= CopyDirectoryIfMissing(Path.Combine(sourceRoot, "playwright_profile"), targetPaths.PlaywrightProfileDirectory);
        changed |= CopyDirectoryIfMissing(Path.Combine(sourceRoot, "minor_accounts"), targetPaths.MinorAccountsDirectory);
        return changed;
    }

    private static bool CopyFileIfMissing(string source, string destination)
    {
        // Returns false when the source is missing or the destination exists, without merging or
        // replacing it.
        if (!File.Exists(source) || File.Exists(destination)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? ".");
        File.Copy(source, destination);
        return true;
    }

    private static bool CopyDirectoryIfMissing(string source, string destination)
    {
        // The copy only happens if the destination folder is wholly absent, so even an empty
        // existing folder blocks it. The first pass recreates the folder tree so empty subfolders
        // survive. The second pass copies files; for example, source/a/b.txt has the relative path
        // a/b.txt and lands at destination/a/b.txt.
        if (!Directory.Exists(source) || Directory.Exists(destination)) return false;
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, directory);
            Directory.CreateDirectory(Path.Combine(destination, relative));
        }
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target) ?? ".");
            File.Copy(file, target);
        }
        return true;
    }
}
