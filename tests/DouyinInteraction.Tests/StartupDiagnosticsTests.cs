/*
 * Checks StartupDiagnostics: stage notes and crashes go to app_data/startup.log, and crash details
 * also go to startup-crash.log. When app_data can't be created, nothing is written and no
 * exception escapes.
 */
using DouyinInteraction.App;

namespace DouyinInteraction.Tests;

public class StartupDiagnosticsTests
{
    [Fact]
    public void StagesAndCrashesLandInTheAppDataLogs()
    {
        var appDirectory = Directory.CreateTempSubdirectory().FullName;
        var diagnostics = new StartupDiagnostics(appDirectory);
        diagnostics.Write("ManagedEntry", "Process: x\nOS: y");
        diagnostics.WriteCrash("ApplicationStartup", new InvalidOperationException("boom"));

        var log = File.ReadAllText(Path.Combine(appDirectory, "app_data", "startup.log"));
        // Each detail line is indented four spaces under the bracketed stamp and stage name;
        // either line ending is accepted.
        Assert.Matches(@"\] ManagedEntry\r?\n    Process: x\r?\n    OS: y", log);
        Assert.Contains("ApplicationStartupFailed", log);
        Assert.Equal(Path.Combine(appDirectory, "app_data", "startup-crash.log"), diagnostics.CrashLogPath);
        Assert.Contains("InvalidOperationException: boom", File.ReadAllText(diagnostics.CrashLogPath!));
    }

    [Fact]
    public void AnUnwritableFolderLeavesNoLogAndNoError()
    {
        var appDirectory = Directory.CreateTempSubdirectory().FullName;
        // A file named app_data blocks the folder, so the crash write fails quietly and
        // CrashLogPath stays null.
        File.WriteAllText(Path.Combine(appDirectory, "app_data"), "a file where the folder should be");
        var diagnostics = new StartupDiagnostics(appDirectory);
        diagnostics.WriteCrash("ManagedEntry", null);
        Assert.Null(diagnostics.CrashLogPath);
    }
}
