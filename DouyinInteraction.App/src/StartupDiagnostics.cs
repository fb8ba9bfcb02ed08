/*
 * Finds a writable log folder under the application directory and records startup stages and crash
 * details there. The constructor probes the folder by creating it and opening startup.log for
 * append. On success it sets LogDirectory. IO, permission or security errors leave LogDirectory
 * null. Write appends to startup.log. WriteCrash appends to startup-crash.log and also logs the
 * stage with a "Failed" suffix to the normal log.
 */
using System.IO;

namespace DouyinInteraction.App;

internal sealed partial class StartupDiagnostics
{
    private readonly object _sync = new();

    public StartupDiagnostics(string appDirectory)
    {
        var candidates = new[] { Path.Combine(appDirectory, "app_data") };
        foreach (var directory in candidates)
        {
            try
            {
                Directory.CreateDirectory(directory);
                // The handle is opened and disposed only to prove the folder is writable;
                // FileMode.Append creates the file if it is missing.
                using var probe = File.Open(Path.Combine(directory, "startup.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                LogDirectory = directory;
                break;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }
    }

    public string? LogDirectory { get; }
    public string? CrashLogPath => LogDirectory == null ? null : Path.Combine(LogDirectory, "startup-crash.log");
    public void Write(string stage, string? details = null) => Append("startup.log", stage, details);
    public void WriteCrash(string stage, Exception? exception)
    {
        // A null exception still produces a crash entry, with placeholder text.
        var details = exception?.ToString() ?? "No exception object";
        Append("startup-crash.log", stage, details);
        Write(stage + "Failed", details);
    }
}
