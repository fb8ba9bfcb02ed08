/*
 * Builds each data file and folder path by joining a fixed name onto BaseDirectory, so every
 * property is recomputed on each read and none of them creates anything on disk.
 */
namespace DouyinInteraction.Core.Configuration;

/// <summary>
/// The files and folders of one platform's data directory.
/// </summary>
public sealed record AppPaths(string BaseDirectory)
{
    public string ConfigFile => Path.Combine(BaseDirectory, "config.json");
    public string ScriptFile => Path.Combine(BaseDirectory, "scripts.txt");
    public string ReplyFile => Path.Combine(BaseDirectory, "replies.txt");
    public string RuntimeLogFile => Path.Combine(BaseDirectory, "runtime.log");
    public string PlaywrightProfileDirectory => Path.Combine(BaseDirectory, "playwright_profile");
    public string MinorAccountsDirectory => Path.Combine(BaseDirectory, "minor_accounts");
}
