using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using DouyinInteraction.Core.Configuration;

namespace DouyinInteraction.App;

internal static class Program
{
    /// <summary>
    /// Set on the first line of Main. If its constructor throws, it stays null, which is why the
    /// catch block uses "?.".
    /// </summary>
    internal static StartupDiagnostics Diagnostics { get; private set; } = null!;
    internal static AppDataLocation DataLocation { get; set; } = null!;

    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            Diagnostics = new StartupDiagnostics(AppContext.BaseDirectory);
            Diagnostics.Write(
                "ManagedEntry",
                $"Process: {Environment.ProcessPath}\n" +
                $"AppDirectory: {AppContext.BaseDirectory}\n" +
                $"OriginalWorkingDirectory: {Directory.GetCurrentDirectory()}\n" +
                $"OS: {Environment.OSVersion}\n.NET: {Environment.Version}\n" +
                $"64BitOS: {Environment.Is64BitOperatingSystem}\n64BitProcess: {Environment.Is64BitProcess}");

            // Some startup shortcuts inherit C:\Windows\System32 as their
            // current directory.  Restore the application directory before
            // touching relative Assets, Tools or Runtime paths.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            return RunWpfApplication(args);
        }
        catch (Exception ex)
        {
            Diagnostics?.WriteCrash("ManagedEntry", ex);
            // If the dialog itself fails, for example because WPF cannot load, the error goes to
            // stderr so it is not lost silently.
            try { ShowStartupError(ex); }
            catch { Console.Error.WriteLine(ex); }
            // -1 marks a startup failure. A normal run returns App.Run's own exit code instead.
            return -1;
        }
    }

    /// <summary>
    /// NoInlining keeps WPF type loading inside this method. A load failure is then thrown from the
    /// call in Main, inside its try block, rather than while Main itself is being compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RunWpfApplication(string[] args)
    {
        if (args.Contains("--software-rendering", StringComparer.OrdinalIgnoreCase))
        {
            // Must be set before the Application is created so that every window uses software
            // rendering.
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            Diagnostics.Write("SoftwareRenderingEnabled", null);
        }

        // WPF's failure to expose the active .NET console loader happens while
        // constructing the Application instance.  Keep every call that can
        // probe WPF assemblies in a narrowly-scoped method so a console launch
        // can still display a modal dialog instead of exiting silently.
        var app = new App();
        Diagnostics.Write("ApplicationCreated", null);
        app.InitializeComponent();
        Diagnostics.Write("ApplicationResourcesLoaded", null);
        var exitCode = app.Run();
        Diagnostics.Write("ApplicationExited", $"ExitCode: {exitCode}");
        return exitCode;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowStartupError(Exception exception)
    {
        MessageBox.Show(
            "程序启动失败。\n\n" + exception.Message + "\n\n日志位置：" +
            (Diagnostics?.CrashLogPath ?? "无法写入日志，请运行启动诊断.cmd"),
            "财神场控大师",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
}
