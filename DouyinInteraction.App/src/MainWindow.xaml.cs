/*
 * Hosts the services App builds and routes each menu button to a settings window or to the voice
 * pages, while showing the licence state and the runtime log. Log lines and licence changes can
 * arrive on any thread, so both are marshalled through Dispatcher.BeginInvoke, and both
 * subscriptions are removed when the window closes. Reply rules come from the platform's reply
 * file, are parsed by SettingsTextValidator, and are handed to the voice service at start-up,
 * after the reply settings are saved, and when the voice page restarts it. The activate, renew and
 * update buttons go through the licence, renewal and update services.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DouyinInteraction.Core.Ai;
using DouyinInteraction.Core.Automation;
using DouyinInteraction.Core.Configuration;
using DouyinInteraction.Core.Licensing;
using DouyinInteraction.Core.Models;
using DouyinInteraction.Core.Platforms;
using DouyinInteraction.Core.Presentation;
using DouyinInteraction.Core.Updates;
using DouyinInteraction.Core.Voice;

namespace DouyinInteraction.App;

/// <summary>
/// Opens each settings window from the menu, hosts the voice pages, and shows the licence state,
/// renewal and update check. The runtime log fills the page until a voice section is chosen.
/// </summary>
public partial class MainWindow : Window
{
    private readonly PlatformEnvironment _environment;
    private readonly string _version;
    private readonly ILicenseService _license;
    private readonly IDeviceFingerprintService _fingerprint;
    private readonly IRenewalClient _renewal;
    private readonly IUpdateService _update;
    private readonly VoiceInteractionService _voice;
    private readonly IMinorInteractionEngine _minor;
    /// <summary>
    /// Created on the first click on a voice section and reused afterwards.
    /// </summary>
    private VoiceSettingsView? _voiceView;

    internal MainWindow(PlatformEnvironment environment, string version, ILicenseService license, IDeviceFingerprintService fingerprint,
        IRenewalClient renewal, IUpdateService update, VoiceInteractionService voice, IMinorInteractionEngine minor)
    {
        InitializeComponent();
        _environment = environment;
        _version = version;
        _license = license;
        _fingerprint = fingerprint;
        _renewal = renewal;
        _update = update;
        _voice = voice;
        _minor = minor;
        Title = $"财神场控大师 {version} · {environment.Platform.DisplayName}";
        RuntimeLog.Written += OnLogWritten;
        _license.LicenseChanged += OnLicenseChanged;
        // RuntimeLog.Written is static, so without this unsubscribe a closed window would stay
        // referenced and keep receiving lines.
        Closed += (_, _) => { RuntimeLog.Written -= OnLogWritten; _license.LicenseChanged -= OnLicenseChanged; };
        // Shows the state as it is before App starts the licence; OnLicenseChanged refreshes it
        // later.
        ShowLicense();
    }

    /// <summary>
    /// Gives the voice service the saved reply rules and starts it again; the voice page calls this
    /// after each save.
    /// </summary>
    internal async Task RestartVoiceAsync()
    {
        // The rules are set before StartAsync so the new session starts with them.
        _voice.SetReplyRules(await LoadReplyRulesAsync());
        await _voice.StartAsync(CancellationToken.None);
    }

    /// <summary>
    /// A missing file reads as "", which goes through the validator like any other text; only its
    /// Rules are used.
    /// </summary>
    private async Task<IReadOnlyList<ReplyRule>> LoadReplyRulesAsync() =>
        SettingsTextValidator.Replies(await ReadTextAsync(_environment.Paths.ReplyFile)).Rules;

    private static async Task<string> ReadTextAsync(string path) =>
        File.Exists(path) ? await File.ReadAllTextAsync(path) : "";

    /// <summary>
    /// BeginInvoke queues the append and returns, so a writer on another thread is never blocked by
    /// the UI.
    /// </summary>
    private void OnLogWritten(string line) => Dispatcher.BeginInvoke(() => LogBox.AppendText(line + Environment.NewLine));

    private void OnLicenseChanged(object? sender, LicenseState state) => Dispatcher.BeginInvoke(ShowLicense);

    /// <summary>
    /// When ExpiresAt is null, the interpolation prints an empty date after the label.
    /// </summary>
    private void ShowLicense() => LicenseText.Text = _license.IsAuthorized
        ? $"授权至 {_license.State.ExpiresAt?.LocalDateTime:yyyy-MM-dd}"
        : "软件未激活：" + LicenseFailureMessages.Describe(_license.State);

    private async void Section_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds a MainMenuSection are handled; any other sender is ignored.
        if (sender is not Button { Tag: MainMenuSection section }) return;
        try
        {
            switch (section)
            {
                case MainMenuSection.ScriptSettings:
                    await EditTextAsync(TextSettingsKind.Script, _environment.Paths.ScriptFile);
                    break;
                case MainMenuSection.ReplySettings:
                    // Reply rules are reloaded only when the window saved; script edits are not
                    // passed to the voice service.
                    if (await EditTextAsync(TextSettingsKind.Reply, _environment.Paths.ReplyFile))
                        _voice.SetReplyRules(await LoadReplyRulesAsync());
                    break;
                case MainMenuSection.MinorInteraction:
                    new MinorAccountsWindow(_minor) { Owner = this }.ShowDialog();
                    break;
                // Every other section is a voice page: the shared view replaces the log box, then
                // selects that section.
                default:
                    _voiceView ??= new VoiceSettingsView(_voice, RestartVoiceAsync, LoadReplyRulesAsync);
                    SectionHost.Content = _voiceView;
                    SectionHost.Visibility = Visibility.Visible;
                    LogBox.Visibility = Visibility.Collapsed;
                    _voiceView.SelectSection(section);
                    break;
            }
        }
        catch (Exception exception)
        {
            // The handler is async void, so this catch is what keeps a failed step from reaching
            // the dispatcher handler.
            MessageBox.Show(this, exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns true when the window saved; the saved text is the validated text it returns.
    /// </summary>
    private async Task<bool> EditTextAsync(TextSettingsKind kind, string path)
    {
        // The dialog starts from the file's current text, or an empty one if the file does not
        // exist yet.
        var window = new TextSettingsWindow(kind, await ReadTextAsync(path), new NotConfiguredAiGenerationService()) { Owner = this };
        if (window.ShowDialog() != true) return false;
        // Creates the folder first, so the first save works before any settings file exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, window.ResultText);
        return true;
    }

    private void Guide_Click(object sender, RoutedEventArgs e) => new UsageGuideWindow { Owner = this }.ShowDialog();

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var code = ActivationCodeBox.Text.Trim();
        // A blank or whitespace-only code does nothing.
        if (code.Length == 0) return;
        try
        {
            var result = await _license.ActivateAsync(code, CancellationToken.None);
            // The failure reason is wrapped in a LicenseState so activation errors read the same
            // as the licence line.
            MessageBox.Show(this, result.Valid ? "激活成功。" : LicenseFailureMessages.Describe(new LicenseState(LastReason: result.Reason)), "激活");
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "激活", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Renew_Click(object sender, RoutedEventArgs e)
    {
        // The fingerprint and token are passed as delegates, so they are read when the renewal
        // window needs them; the token is "" when there is none.
        var window = new RenewalWindow(_renewal, _fingerprint.GetDeviceFingerprint, () => _license.State.Token ?? "", _version, _environment.SessionId)
        {
            Owner = this
        };
        // Imports only when the dialog returned true and produced a Result.
        if (window.ShowDialog() != true || window.Result is not { } result) return;
        try { await _license.ImportAuthorizedStateAsync(result, CancellationToken.None); }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "续费", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        // This await is not inside a try, so a failing check reaches App's dispatcher handler,
        // which shows its message as a warning.
        var check = await _update.CheckAsync(CancellationToken.None);
        // Any status other than UpdateAvailable, or a missing manifest, just shows the check's
        // message.
        if (check.Status != UpdateCheckStatus.UpdateAvailable || check.Manifest is not { } manifest)
        {
            MessageBox.Show(this, check.Message, "检查更新");
            return;
        }
        // Nothing is installed unless the user confirms in the update window.
        if (new UpdateWindow(manifest, check.CurrentVersion) { Owner = this }.ShowDialog() != true) return;
        // The updater waits for this process to end before it replaces the files.
        if (await _update.StartUpdateAsync(manifest, CancellationToken.None)) Application.Current.Shutdown();
        else MessageBox.Show(this, "更新程序启动失败，请稍后再试或下载安装版升级。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
