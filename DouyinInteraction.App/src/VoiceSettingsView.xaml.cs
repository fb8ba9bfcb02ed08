/*
 * Code-behind for a settings page that edits voice replies, voice commands and audio devices
 * through one editor object bound as DataContext. The first load reads the stored settings once,
 * fills the editor, then merges the saved reply bindings with the current reply rules. Save builds
 * a new record from the last saved settings, changing only the visible section's fields. It then
 * validates the record, checks that each referenced recording exists, stores it and calls the
 * owner's reload. All async work goes through RunAsync, which runs one operation at a time, and a
 * lifetime token tied to Loaded/Unloaded cancels pending store calls and previews.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DouyinInteraction.Audio.Windows;
using DouyinInteraction.Core.Presentation;
using DouyinInteraction.Core.Models;
using DouyinInteraction.Core.Voice;
using Microsoft.Win32;

namespace DouyinInteraction.App;

public partial class VoiceSettingsView : UserControl
{
    /// <summary>
    /// A new source replaces this one because a cancelled source can't be reset; store calls and
    /// previews use whichever instance is current.
    /// </summary>
    private CancellationTokenSource _lifetime = new();
    private readonly VoiceInteractionService _voice;
    private readonly Func<Task> _reload;
    private readonly Func<Task<IReadOnlyList<ReplyRule>>> _loadReplies;
    private readonly VoiceSettingsEditor _editor = new();
    /// <summary>
    /// Non-null only while a preview runs; Stop_Click and Unloaded cancel it.
    /// </summary>
    private CancellationTokenSource? _preview;
    /// <summary>
    /// Stored reply bindings whose rule key matches no current reply row; they are kept so they are
    /// saved again and can reattach if a matching rule returns.
    /// </summary>
    private VoiceReplyBinding[] _orphanBindings = [];
    /// <summary>
    /// Each section save starts from this record with a with-expression, so other sections keep
    /// their stored values rather than their unsaved edits.
    /// </summary>
    private VoiceSettings _savedSettings = new();
    private MainMenuSection _section = MainMenuSection.VoiceReplies;
    /// <summary>
    /// Set only at the end of a successful LoadAsync, so a failed load leaves Save disabled and the
    /// next Loaded event tries again.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Read by RunAsync and the command-list handlers; all of them run on the UI thread.
    /// </summary>
    private bool _busy;

    public VoiceSettingsView(VoiceInteractionService voice, Func<Task> reload, Func<Task<IReadOnlyList<ReplyRule>>> loadReplies)
    {
        InitializeComponent();
        _reload = reload;
        _voice = voice;
        _loadReplies = loadReplies;
        DataContext = _editor;
        _voice.StatusChanged += VoiceStatusChanged;
        Loaded += async (_, _) =>
        {
            // A re-shown control gets a new lifetime token and follows the voice status again.
            if (_lifetime.IsCancellationRequested)
            {
                _lifetime = new();
                _voice.StatusChanged += VoiceStatusChanged;
                StatusText.Text = _voice.Status;
            }
            // The load runs only once; later shows only reattach the status handler.
            if (!_loaded) await RunAsync(LoadAsync);
        };
        Unloaded += (_, _) =>
        {
            // Unloaded cancels the lifetime token; Loaded makes a new one when the control is re-shown.
            _lifetime.Cancel();
            _preview?.Cancel();
            _voice.StatusChanged -= VoiceStatusChanged;
        };
    }

    public void SelectSection(MainMenuSection section)
    {
        // Sections that belong to other pages are ignored, and the current panel stays.
        if (section is not (MainMenuSection.VoiceReplies or MainMenuSection.VoiceControl or MainMenuSection.AudioSettings)) return;
        _section = section;
        PageTitle.Text = section switch
        {
            MainMenuSection.VoiceControl => "语音场控",
            MainMenuSection.AudioSettings => "音频设置",
            _ => "语音回复"
        };
        ReplyPanel.Visibility = section == MainMenuSection.VoiceReplies ? Visibility.Visible : Visibility.Collapsed;
        ControlPanel.Visibility = section == MainMenuSection.VoiceControl ? Visibility.Visible : Visibility.Collapsed;
        AudioPanel.Visibility = section == MainMenuSection.AudioSettings ? Visibility.Visible : Visibility.Collapsed;
        NoticeText.Text = "";
        // Reply rules may have changed elsewhere, so returning to this section re-merges them;
        // before the first load this is skipped because LoadAsync does the merge itself.
        if (_loaded && section == MainMenuSection.VoiceReplies) _ = RunAsync(RefreshReplyRulesAsync);
    }

    /// <summary>
    /// Status events may arrive off the UI thread, so the text is set through the dispatcher.
    /// </summary>
    private void VoiceStatusChanged(object? sender, string status) =>
        Dispatcher.BeginInvoke(() => StatusText.Text = status);

    private async Task LoadAsync()
    {
        var settings = await _voice.Store.LoadAsync(_lifetime.Token);
        _savedSettings = settings;
        _editor.ReplyEnabled = settings.ReplyEnabled;
        _editor.CommandsEnabled = settings.CommandsEnabled;
        _editor.InputDeviceId = settings.InputDeviceId;
        _editor.OutputDeviceId = settings.OutputDeviceId;
        _editor.Volume = settings.Volume;
        // Runs after the device IDs are copied so it can keep a disconnected configured device as
        // a placeholder.
        RefreshDevices();
        // Every stored binding starts as an orphan because the editor has no reply rows yet;
        // RefreshReplyRulesAsync moves the matching ones onto rows.
        _orphanBindings = settings.Replies;
        await RefreshReplyRulesAsync();
        // Rows are appended without clearing, which depends on _loaded keeping LoadAsync to a
        // single successful run.
        foreach (var c in settings.Commands) _editor.Commands.Add(new VoiceCommandRow
        {
            Id = c.Id,
            Name = c.Name,
            Enabled = c.Enabled,
            Examples = string.Join(Environment.NewLine, c.Examples),
            AudioFile = c.AudioFile,
            AudioName = c.AudioName,
            CooldownSeconds = c.CooldownSeconds.ToString()
        });
        _editor.ReplySummary = _editor.Replies.Count == 0 ? "尚无已保存的回复规则" : $"共 {_editor.Replies.Count} 条已保存的回复规则";
        if (_orphanBindings.Length > 0) NoticeText.Text = $"{_orphanBindings.Length} 条录音绑定的原问题已修改或删除，已保留旧绑定；请为新问题重新选择录音。";
        StatusText.Text = _voice.Status;
        _loaded = true;
    }

    private async Task RefreshReplyRulesAsync()
    {
        // Rows come before orphans in Concat, and DistinctBy keeps the first item per key, so
        // unsaved row choices win. For example, if a row and an orphan share key K, the row's mode
        // and audio are kept.
        var bindings = _editor.Replies.Select(row => new VoiceReplyBinding(row.RuleKey, row.Mode, row.AudioFile, row.AudioName))
            .Concat(_orphanBindings).DistinctBy(b => b.RuleKey).ToDictionary(b => b.RuleKey);
        var rules = await _loadReplies();
        _editor.Replies.Clear();
        // Rules with the same key collapse to the first one, so each key gets at most one row.
        foreach (var rule in rules.DistinctBy(VoiceRuleKey.For))
        {
            var key = VoiceRuleKey.For(rule);
            // On a miss the binding stays null and the row defaults to text mode with no audio.
            bindings.TryGetValue(key, out var binding);
            _editor.Replies.Add(new VoiceReplyRow
            {
                RuleKey = key,
                Questions = string.Join("；", rule.Keywords),
                Answer = rule.Reply,
                Mode = binding?.Mode ?? VoiceReplyMode.Text,
                AudioFile = binding?.AudioFile ?? "",
                AudioName = binding?.AudioName ?? ""
            });
        }
        // Bindings that no new row claimed become the orphans again; for example, 5 bindings with
        // 3 matched rows leave 2 orphans.
        _orphanBindings = bindings.Values.Where(binding => _editor.Replies.All(row => row.RuleKey != binding.RuleKey)).ToArray();
        _editor.ReplySummary = _editor.Replies.Count == 0 ? "尚无已保存的回复规则" : $"共 {_editor.Replies.Count} 条已保存的回复规则";
    }

    private void RefreshDevices()
    {
        // Keep the configured endpoint when it disconnects, so restart resumes instead of
        // silently saving the remaining default device.
        var input = _editor.InputDeviceId;
        var output = _editor.OutputDeviceId;
        _editor.Inputs.Clear();
        _editor.Outputs.Clear();
        foreach (var endpoint in AudioDevices.List(true)) _editor.Inputs.Add(endpoint);
        foreach (var endpoint in AudioDevices.List(false)) _editor.Outputs.Add(endpoint);
        if (!_editor.Inputs.Any(d => d.Id == input)) _editor.Inputs.Add(new(input, "原麦克风已断开"));
        if (!_editor.Outputs.Any(d => d.Id == output)) _editor.Outputs.Add(new(output, "原输出设备已断开"));
        // Clearing the lists can reset the bound selections, so the remembered IDs are put back
        // afterwards.
        _editor.InputDeviceId = input;
        _editor.OutputDeviceId = output;
    }

    private async Task RunAsync(Func<Task> action)
    {
        // A call made while another operation runs returns at once without running its action.
        if (_busy) return;
        _busy = true;
        // The finally block re-enables Save only once _loaded is set, so Save stays off until the
        // first load succeeds.
        SaveButton.IsEnabled = false;
        // Cancellation ends quietly; any other error becomes notice text instead of escaping from
        // the async void handlers.
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { NoticeText.Text = ex.Message; }
        finally { _busy = false; SaveButton.IsEnabled = _loaded; }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            // Commands: examples split on CR or LF with blanks dropped ("a\r\n\r\n b" gives
            // "a","b"), and a cooldown that isn't an integer becomes 0. Replies: text rows without
            // audio are dropped, and the orphans are appended so they persist.
            var settings = _section switch
            {
                MainMenuSection.VoiceControl => _savedSettings with
                {
                    CommandsEnabled = _editor.CommandsEnabled,
                    Commands = _editor.Commands.Select(row => new VoiceCommandRule(row.Id, row.Name.Trim(),
                        row.Examples.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                        row.AudioFile, row.Enabled, int.TryParse(row.CooldownSeconds, out var seconds) ? seconds : 0, row.AudioName)).ToArray()
                },
                MainMenuSection.AudioSettings => _savedSettings with
                {
                    InputDeviceId = _editor.InputDeviceId,
                    OutputDeviceId = _editor.OutputDeviceId,
                    Volume = (float)_editor.Volume
                },
                _ => _savedSettings with
                {
                    ReplyEnabled = _editor.ReplyEnabled,
                    Replies = _editor.Replies.Where(row => row.Mode != VoiceReplyMode.Text || row.AudioFile.Length > 0)
                        .Select(row => new VoiceReplyBinding(row.RuleKey, row.Mode, row.AudioFile, row.AudioName)).Concat(_orphanBindings).ToArray()
                }
            };
            // An invalid record throws before the file checks and the write, so nothing is stored.
            _voice.Store.Validate(settings);
            // A saved setting must never reference a private recording that is absent from its user folder.
            foreach (var audio in settings.Replies.Where(r => r.Mode != VoiceReplyMode.Text).Select(r => r.AudioFile)
                         .Concat(settings.Commands.Where(c => c.Enabled).Select(c => c.AudioFile)))
            {
                // Disabled commands aren't checked, so they may point at a missing file.
                if (!File.Exists(_voice.Store.ResolveAudio(audio))) throw new IOException("录音文件不存在，请重新选择录音后保存。");
            }
            await _voice.Store.SaveAsync(settings, _lifetime.Token);
            // Updated only after a successful write, so a failed save leaves later saves based on
            // the stored state.
            _savedSettings = settings;
            // Awaited before the notice, so a reload failure shows its message instead of "saved".
            await _reload();
            NoticeText.Text = "已保存";
        });
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        // The handler is shared by rows whose DataContext is a VoiceAudioRow; any other sender is
        // ignored.
        if (sender is not FrameworkElement { DataContext: VoiceAudioRow row }) return;
        var dialog = new OpenFileDialog { Filter = "语音文件|*.wav;*.mp3", CheckFileExists = true, Multiselect = false };
        // The dialog opens before RunAsync, so cancelling it never sets _busy.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        await RunAsync(async () =>
        {
            // The row keeps the reference that the store returns; the change stays in memory until
            // Save.
            row.AudioFile = await _voice.Store.ImportAsync(dialog.FileName, _voice.AudioPlayer, _lifetime.Token);
            row.AudioName = Path.GetFileName(dialog.FileName);
            NoticeText.Text = "录音已导入，尚未保存规则";
        });
    }

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: VoiceAudioRow row }) return;
        await RunAsync(async () =>
        {
            if (string.IsNullOrWhiteSpace(row.AudioFile)) throw new InvalidOperationException("请先选择录音。");
            var path = _voice.Store.ResolveAudio(row.AudioFile);
            // Linked to the lifetime token, so unloading the view also stops the preview.
            _preview = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // Voice is stopped before playback; the finally block awaits _reload whether playback
            // ends, fails or is cancelled.
            await _voice.StopAsync();
            try
            {
                StatusText.Text = "试听中（暂停识别）";
                await using var player = new WasapiVoicePlayer();
                // Uses the editor's unsaved device and volume, so the user hears the current
                // choices.
                await player.PrepareAsync(_editor.OutputDeviceId, (float)_editor.Volume, [path], _preview.Token);
                await player.PlayAsync(path, _preview.Token);
            }
            finally
            {
                _preview.Dispose();
                // Cleared after disposal so that Stop_Click and Unloaded don't cancel a disposed
                // source.
                _preview = null;
                await _reload();
                StatusText.Text = _voice.Status;
            }
        });
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Bypasses RunAsync, so it still works while a preview holds _busy.
        _preview?.Cancel();
        _voice.StopPlayback();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Refused while an operation runs, so the list doesn't change while Save or a load reads
        // it.
        if (_busy || sender is not FrameworkElement { DataContext: VoiceCommandRow row }) return;
        _editor.Commands.Remove(row);
    }

    private void Add(string name, string examples)
    {
        if (_busy) return;
        _editor.Commands.Add(new VoiceCommandRow { Name = name, Examples = examples });
    }

    private void AddCommand_Click(object sender, RoutedEventArgs e) => Add("新指令", "");
    /// <summary>
    /// Presets give a name and newline-separated examples, which Save splits into separate entries.
    /// </summary>
    private void AddShipping_Click(object sender, RoutedEventArgs e) => Add("发货说明", "介绍一下发货时间\n给大家讲讲多久发货\n说一下什么时候发货");
    private void AddPostage_Click(object sender, RoutedEventArgs e) => Add("运费说明", "介绍一下运费\n给大家说说包不包邮\n讲一下邮费怎么算");
    private void AddOffer_Click(object sender, RoutedEventArgs e) => Add("优惠说明", "介绍一下今天的优惠\n讲讲现在有什么活动\n给大家说一下优惠政策");
    /// <summary>
    /// Goes through RunAsync, so a device-listing failure shows as notice text.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RunAsync(() => { RefreshDevices(); return Task.CompletedTask; });
}
