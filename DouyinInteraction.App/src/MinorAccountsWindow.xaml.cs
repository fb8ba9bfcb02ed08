/*
 * Loads a settings snapshot from the engine into the form fields and into an observable list of
 * account rows, and writes the edited values back as a new snapshot. Adding, logging in and
 * removing an account each go through the engine and, on success, end with a full reload, so the
 * list shows what the engine stored. Logging in first saves the current form, so that reload does
 * not discard unsaved edits. `_config` holds the last loaded or saved configuration and is the
 * base for every save, so values not shown on the form are kept.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using DouyinInteraction.Core.Automation;
using DouyinInteraction.Core.Configuration;
using DouyinInteraction.Core.Models;

namespace DouyinInteraction.App;

/// <summary>
/// Row model for one account; only DisplayName and Enabled raise PropertyChanged, since the other
/// values are init-only and cannot change after creation.
/// </summary>
public sealed class MinorAccountItem : INotifyPropertyChanged
{
    private bool _enabled;

    public string Id { get; init; } = "";

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset? LastLoginAt { get; init; }

    public string DisplayName
    {
        get => _displayName;
        set => SetField(ref _displayName, value);
    }

    private string _displayName = "";

    public bool Enabled
    {
        get => _enabled;
        set => SetField(ref _enabled, value);
    }

    /// <summary>
    /// Recomputed on each read and never notified; that is enough because LastLoginAt is init-only.
    /// It shows local time to the minute, or a fixed text when no login is recorded.
    /// </summary>
    public string LastLoginText => LastLoginAt is { } value
        ? $"上次登录 {value.LocalDateTime:yyyy-MM-dd HH:mm}"
        : "未登录";

    public static MinorAccountItem FromConfig(MinorAccountConfig config) => new()
    {
        Id = config.Id,
        DisplayName = config.DisplayName,
        Enabled = config.Enabled,
        CreatedAt = config.CreatedAt,
        LastLoginAt = config.LastLoginAt,
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises no event when the new value equals the old under the default
    /// comparer, so setting the same text twice notifies bindings only once.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new(propertyName));
        return true;
    }
}

public partial class MinorAccountsWindow : Window
{
    private readonly IMinorInteractionEngine _engine;
    /// <summary>
    /// Replaced on every reload and after every successful save; SaveCurrentAsync copies it with
    /// `with`, so MaxAccounts and other settings not on the form carry over unchanged.
    /// </summary>
    private MinorInteractionConfig _config = new();

    public MinorAccountsWindow(IMinorInteractionEngine engine)
    {
        InitializeComponent();
        _engine = engine;
        Accounts = [];
        DataContext = this;
    }

    public ObservableCollection<MinorAccountItem> Accounts { get; }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await ReloadAsync().ConfigureAwait(true);
    }

    private async Task ReloadAsync()
    {
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the following
            // control updates require.
            var snapshot = await _engine.LoadSettingsAsync(CancellationToken.None).ConfigureAwait(true);
            _config = snapshot.Config;
            EnabledBox.IsChecked = _config.Enabled;
            // The "0" format shows whole seconds, so a stored 2.7 appears as "3" and is saved back
            // as 3.
            MinIntervalBox.Text = _config.MinIntervalSeconds.ToString("0", CultureInfo.InvariantCulture);
            MaxIntervalBox.Text = _config.MaxIntervalSeconds.ToString("0", CultureInfo.InvariantCulture);
            FallbackUrlBox.Text = _config.FallbackLiveRoomUrl;
            CommentTextBox.Text = snapshot.CommentText;
            // Rows are rebuilt from the snapshot, so name or enabled edits that were never saved
            // are lost here.
            Accounts.Clear();
            foreach (var account in snapshot.Accounts) Accounts.Add(MinorAccountItem.FromConfig(account));
            StatusText.Text = $"已配置 {Accounts.Count}/{_config.MaxAccounts} 个小号";
        }
        catch (Exception ex)
        {
            StatusText.Text = "加载失败";
            MessageBox.Show(this, ex.Message, "小号互动", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void AddButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A blank name falls back to a numbered default based on the current count, e.g. with
            // 3 rows the number is 4.
            var name = string.IsNullOrWhiteSpace(NewAccountNameBox.Text) ? $"小号{Accounts.Count + 1}" : NewAccountNameBox.Text.Trim();
            await _engine.AddAccountAsync(name, CancellationToken.None).ConfigureAwait(true);
            NewAccountNameBox.Text = "";
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "小号互动", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Passing false suppresses the "saved" status. If validation fails, the login does not
            // start.
            if (!await SaveCurrentAsync(false).ConfigureAwait(true)) return;
            // The account id comes from the clicked button's Tag; a missing or non-string Tag
            // gives "" and the click is ignored.
            if (GetAccountId(sender) is not { Length: > 0 } id) return;
            StatusText.Text = "正在打开登录窗口...";
            await _engine.LoginAccountAsync(id, CancellationToken.None).ConfigureAwait(true);
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusText.Text = "登录失败";
            MessageBox.Show(this, ex.Message, "小号互动", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void ShowButton_Click(object sender, RoutedEventArgs e)
    {
        if (GetAccountId(sender) is { Length: > 0 } id) await _engine.ShowAccountBrowserAsync(id).ConfigureAwait(true);
    }

    private async void HideButton_Click(object sender, RoutedEventArgs e)
    {
        if (GetAccountId(sender) is { Length: > 0 } id) await _engine.HideAccountBrowserAsync(id).ConfigureAwait(true);
    }

    private async void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (GetAccountId(sender) is not { Length: > 0 } id) return;
        if (MessageBox.Show(this, "确定移除这个小号吗？", "小号互动", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await _engine.RemoveAccountAsync(id, CancellationToken.None).ConfigureAwait(true);
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "小号互动", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await SaveCurrentAsync(true).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusText.Text = "保存失败";
            MessageBox.Show(this, ex.Message, "小号互动", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async Task<bool> SaveCurrentAsync(bool showSavedText)
    {
        // The validator may rewrite the text. It is written back to the box before the validity
        // check, so the user sees the corrected text even when saving is refused.
        var scriptValidation = SettingsTextValidator.Scripts(CommentTextBox.Text);
        CommentTextBox.Text = scriptValidation.Text;
        if (!scriptValidation.IsValid)
        {
            MessageBox.Show(this, scriptValidation.ErrorMessage, "小号话术格式有误", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // Both boxes must parse. With `||` short-circuiting, the max box is not read when the min
        // box fails.
        if (!TryReadInterval(MinIntervalBox.Text, out var minSeconds)
            || !TryReadInterval(MaxIntervalBox.Text, out var maxSeconds))
        {
            MessageBox.Show(this, "发送间隔请输入数字。", "小号互动", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // Names are trimmed, and a name that is blank after trimming is saved as a fixed default
        // instead of an empty string.
        var accounts = Accounts.Select(item => new MinorAccountConfig(
            item.Id,
            item.DisplayName.Trim().Length == 0 ? "小号" : item.DisplayName.Trim(),
            item.Enabled,
            item.CreatedAt,
            item.LastLoginAt)).ToList();
        // Negative intervals are clamped, e.g. -5 is saved as 0. Enabled is false when the
        // checkbox state is indeterminate.
        var config = _config with
        {
            Enabled = EnabledBox.IsChecked ?? false,
            MinIntervalSeconds = Math.Max(0, minSeconds),
            MaxIntervalSeconds = Math.Max(0, maxSeconds),
            FallbackLiveRoomUrl = FallbackUrlBox.Text.Trim(),
        };
        await _engine.SaveSettingsAsync(new(config, accounts, CommentTextBox.Text), CancellationToken.None).ConfigureAwait(true);
        // Updated only after the engine save returns; if it throws, `_config` keeps the previous
        // values and the caller's catch reports the failure.
        _config = config;
        if (scriptValidation.WasCorrected)
            MessageBox.Show(this, scriptValidation.CorrectionMessage, "已自动纠正并保存", MessageBoxButton.OK, MessageBoxImage.Information);
        if (showSavedText) StatusText.Text = "已保存，运行中立即生效";
        return true;
    }

    /// <summary>
    /// Tries the invariant culture first and then the user's culture. With a decimal-comma culture,
    /// "1,5" fails the invariant parse, because no group separator is allowed. It then parses as
    /// 1.5 under the user's culture.
    /// </summary>
    private static bool TryReadInterval(string? text, out double value)
    {
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Returns "" rather than null, so callers only need the `Length &gt; 0` pattern check.
    /// </summary>
    private static string GetAccountId(object sender)
    {
        return (sender as FrameworkElement)?.Tag as string ?? "";
    }
}
