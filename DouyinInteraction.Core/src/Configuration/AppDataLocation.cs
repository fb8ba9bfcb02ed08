namespace DouyinInteraction.Core.Configuration;

/// <summary>
/// Where the program keeps its data: app_data lives under the application directory itself.
/// </summary>
public sealed record AppDataLocation(string RootDirectory)
{
    public static AppDataLocation Resolve(string appDirectory) => new(Path.GetFullPath(appDirectory));
}
