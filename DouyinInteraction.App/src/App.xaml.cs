/*
 * Starts the WPF application in stages: it resolves the data root, migrates legacy data, asks the
 * user for a platform, then builds the licence, voice, helper-account, renewal and update
 * services, wires them to each other and hands them to the main window. The licence, voice,
 * helper-account services and the encoder lease are kept in fields so OnExit can stop them. The
 * licence is started only after the window is shown, and the voice service is restarted last.
 * RuntimeLog gives each service a delegate that appends to the platform's log file and raises a
 * static event the main window listens to.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using DouyinInteraction.Audio.Windows;
using DouyinInteraction.Core.Automation;
using DouyinInteraction.Core.Configuration;
using DouyinInteraction.Core.Licensing;
using DouyinInteraction.Core.Platforms;
using DouyinInteraction.Core.Replies;
using DouyinInteraction.Core.Updates;
using DouyinInteraction.Core.Voice;

namespace DouyinInteraction.App;

/// <summary>
/// The start: data location, legacy migration, platform choice, then the licence, voice and
/// minor-account services, and the main window. Each stage is written to startup.log.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// These fields are set only inside OnStartup, and they stay null if the start ends early (no
    /// platform chosen, or an exception), which is why OnExit checks each one.
    /// </summary>
    private LicenseManager? _license;
    private VoiceInteractionService? _voice;
    private MinorInteractionEngine? _minor;
    /// <summary>
    /// The lease is disposed in OnExit only after the services that use its Encoder have had their
    /// chance to stop.
    /// </summary>
    private SharedReplyEncoder.Lease? _encoder;

    /// <summary>
    /// Nearly the whole body sits in the try below, so a failure at any stage ends in a message box
    /// and exit code -1.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A window's async click handler whose failure it does not catch itself shows its message
        // instead of ending the program.
        DispatcherUnhandledException += (_, args) =>
        {
            Program.Diagnostics.WriteCrash("Dispatcher", args.Exception);
            MessageBox.Show(args.Exception.Message, "财神场控大师", MessageBoxButton.OK, MessageBoxImage.Warning);
            args.Handled = true;
        };
        try
        {
            // Program.DataLocation is set before anything reads the root, and every later path is
            // built from this root or from the executable's folder.
            Program.DataLocation = AppDataLocation.Resolve(AppContext.BaseDirectory);
            var root = Program.DataLocation.RootDirectory;
            PlatformEnvironmentMigrator.MigrateLegacyDouyinEcommerceIfNeeded(root);
            Program.Diagnostics.Write("LegacyMigrationChecked", null);

            // Closing the platform window without a choice ends the program.
            var selection = new PlatformSelectionWindow();
            // The dialog must return true and also leave a non-null SelectedPlatform; either one
            // missing counts as no choice.
            if (selection.ShowDialog() != true || selection.SelectedPlatform is not { } platform)
            {
                // Exit code 0 here, unlike the -1 of the failure path below.
                Shutdown(0);
                return;
            }
            var environment = PlatformEnvironment.Create(root, platform.Kind);
            Program.Diagnostics.Write("PlatformSelected", platform.DisplayName);

            var settings = AppSettings.Load(Path.Combine(AppContext.BaseDirectory, AppSettings.FileName));
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "3.0.0";
            var log = RuntimeLog.For(environment.Paths.RuntimeLogFile);
            var fingerprint = new DeviceFingerprintService();

            // The durable cache is app_data/license.dat; the copy in the software folder is kept in
            // step with it.
            var store = new InstallationLicenseStore(Path.Combine(root, "license.dat"), environment.LicenseFile, log);
            var recovery = new DpapiLicenseRecoverySource(environment.LicenseFile, LicenseCacheLocations.ForInstallation(root), log);
            var licenseClient = new HttpLicenseClient(new HttpClient(), new LicenseClientOptions(new Uri(settings.LicenseServerUrl), ServerPublicKeys.LicensePem));
            _license = new LicenseManager(new LicenseManagerOptions(ClientVersion: version, SessionId: environment.SessionId),
                licenseClient, store, recovery, fingerprint, new SystemClock(), log);

            _encoder = SharedReplyEncoder.Acquire();
            // A non-null local copy of the field is captured, so the lambdas below need no null
            // checks.
            var license = _license;
            _voice = new VoiceInteractionService(new VoiceSettingsStore(environment.Paths.BaseDirectory), new WasapiVoicePlayer(log),
                new SpeechVoiceRecognizer(log), _encoder.Encoder, () => license.IsAuthorized, log);
            var voice = _voice;
            // Each licence change pushes the new authorization into the voice service as it
            // happens.
            license.LicenseChanged += (_, _) => voice.SetAuthorization(license.IsAuthorized);

            _minor = new MinorInteractionEngine(environment.Paths, new MinorAccountBrowserServiceFactory(environment.Paths));
            var renewal = new HttpRenewalClient(new HttpClient(), new RenewalClientOptions(new Uri(settings.RenewalServerUrl), ServerPublicKeys.RenewalPem));
            var update = new AppUpdateService(new HttpClient(), new UpdateServiceOptions(
                settings.UpdateManifestUrl, version, ServerPublicKeys.UpdatePem, Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory),
                Path.Combine(AppContext.BaseDirectory, "update.exe"),
                Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, UpdateDefaults.MainExecutableName),
                root, environment.LicenseFile));
            Program.Diagnostics.Write("ServicesCreated", null);

            var window = new MainWindow(environment, version, license, fingerprint, renewal, update, voice, _minor);
            MainWindow = window;
            // From here on, closing the main window ends the application.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
            Program.Diagnostics.Write("MainWindowShown", null);

            // Started after Show, so the LicenseChanged events it raises update a window that
            // already exists.
            await license.StartAsync(CancellationToken.None);
            Program.Diagnostics.Write("LicenseStarted", license.IsAuthorized ? "Authorized" : license.State.LastReason);
            // Runs after the licence start, so the voice service starts with the saved reply rules
            // loaded.
            await window.RestartVoiceAsync();
        }
        catch (Exception exception)
        {
            Program.Diagnostics.WriteCrash("ApplicationStartup", exception);
            // The message names the crash log path, or says that no log could be written when
            // CrashLogPath is null.
            MessageBox.Show("程序启动失败。\n\n" + exception.Message + "\n\n日志位置：" +
                (Program.Diagnostics.CrashLogPath ?? "无法写入日志"), "财神场控大师", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(-1);
        }
    }

    /// <summary>
    /// Stops the services off the UI thread, waiting a few seconds at most so a hung browser or
    /// device cannot keep the process alive.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // The awaits run on a pool thread so they do not need the UI thread; the Wait gives up
        // after five seconds even if a stop is still pending, and the order is licence, voice,
        // then helper accounts.
        Task.Run(async () =>
        {
            if (_license is not null) await _license.StopAsync();
            if (_voice is not null) await _voice.DisposeAsync();
            if (_minor is not null) await _minor.DisposeAsync();
        }).Wait(TimeSpan.FromSeconds(5));
        // Runs even when the wait above timed out.
        _encoder?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>
/// Appends stamped lines to the platform's runtime log and passes each line to the main window.
/// </summary>
internal static class RuntimeLog
{
    private static readonly object Sync = new();
    public static event Action<string>? Written;

    /// <summary>
    /// Each call returns a closure bound to one path; every invocation stamps, appends and
    /// publishes a single line.
    /// </summary>
    public static Action<string> For(string path) => message =>
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        // Sync is static, so writes from all logs and all threads are serialised and lines never
        // interleave.
        lock (Sync)
        {
            try
            {
                // The directory is created on every write, so a folder deleted while the program
                // runs is recreated.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        // Raised outside the lock and even when the file write failed, so the window still shows
        // lines that never reached disk.
        Written?.Invoke(line);
    };
}
