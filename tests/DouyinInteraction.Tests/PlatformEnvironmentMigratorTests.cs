/*
 * Checks the one-time move of root-level legacy files into the e-commerce platform's folder. The
 * test lays out a root with config, scripts, a licence file and a browser profile holding an empty
 * folder, runs the migrator, then resolves paths through PlatformEnvironment.Create to see where
 * each landed. A second run returns false, so the migrator reports true only when it moved
 * something.
 */
using DouyinInteraction.Core.Platforms;

namespace DouyinInteraction.Tests;

public class PlatformEnvironmentMigratorTests
{
    [Fact]
    public void LegacyRootFilesMoveIntoTheEcommercePlatformFolderOnce()
    {
        var root = Directory.CreateTempSubdirectory("migrate-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(root, "config.json"), "{\"old\":1}");
            File.WriteAllText(Path.Combine(root, "scripts.txt"), "欢迎");
            File.WriteAllText(Path.Combine(root, "license.dat"), "licence");
            Directory.CreateDirectory(Path.Combine(root, "playwright_profile", "Default", "Empty"));
            File.WriteAllText(Path.Combine(root, "playwright_profile", "Default", "Cookies"), "c");

            Assert.True(PlatformEnvironmentMigrator.MigrateLegacyDouyinEcommerceIfNeeded(root));

            var environment = PlatformEnvironment.Create(root, PlatformKind.DouyinEcommerce);
            // The platform folder sits under app_data/platforms, named for the platform.
            Assert.Equal(Path.Combine(root, "app_data", "platforms", "DY电商"), environment.Paths.BaseDirectory);
            Assert.Equal("{\"old\":1}", File.ReadAllText(environment.Paths.ConfigFile));
            Assert.Equal("欢迎", File.ReadAllText(environment.Paths.ScriptFile));
            // The root had no reply file, so none appears.
            Assert.False(File.Exists(environment.Paths.ReplyFile));
            Assert.Equal("c", File.ReadAllText(Path.Combine(environment.Paths.PlaywrightProfileDirectory, "Default", "Cookies")));
            // Empty directories in the profile are carried over as well as files.
            Assert.True(Directory.Exists(Path.Combine(environment.Paths.PlaywrightProfileDirectory, "Default", "Empty")));
            // The licence goes to app_data itself, outside the platform folder. The root copy is
            // kept, so it is copied rather than moved.
            Assert.Equal(Path.Combine(root, "app_data", "license.dat"), environment.LicenseFile);
            Assert.Equal("licence", File.ReadAllText(environment.LicenseFile));
            Assert.True(File.Exists(Path.Combine(root, "license.dat")));
            // Other platforms get nothing from the root.
            Assert.False(Directory.Exists(PlatformEnvironment.Create(root, PlatformKind.DouyinLocal).Paths.BaseDirectory));

            Assert.False(PlatformEnvironmentMigrator.MigrateLegacyDouyinEcommerceIfNeeded(root));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
