using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DouyinInteraction.Core.Voice;

namespace DouyinInteraction.Core.Presentation;

/// <summary>
/// Editable copy of the voice settings shown by the voice pages. Nothing here is saved until the
/// page builds a VoiceSettings from it.
/// </summary>
public sealed class VoiceSettingsEditor : INotifyPropertyChanged
{
    private bool _replyEnabled;
    private bool _commandsEnabled;
    private string _inputDeviceId = "";
    private string _outputDeviceId = "";
    private double _volume;
    private string _replySummary = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<AudioEndpoint> Inputs { get; } = [];
    public ObservableCollection<AudioEndpoint> Outputs { get; } = [];
    public ObservableCollection<VoiceReplyRow> Replies { get; } = [];
    public ObservableCollection<VoiceCommandRow> Commands { get; } = [];

    public bool ReplyEnabled { get => _replyEnabled; set => SetField(ref _replyEnabled, value); }
    public bool CommandsEnabled { get => _commandsEnabled; set => SetField(ref _commandsEnabled, value); }
    public string InputDeviceId { get => _inputDeviceId; set => SetField(ref _inputDeviceId, value); }
    public string OutputDeviceId { get => _outputDeviceId; set => SetField(ref _outputDeviceId, value); }
    public double Volume { get => _volume; set => SetField(ref _volume, value); }
    public string ReplySummary { get => _replySummary; set => SetField(ref _replySummary, value); }

    /// <summary>
    /// Raises PropertyChanged only when the value really changes.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new(propertyName));
        return true;
    }
}

/// <summary>
/// A row that can hold an imported recording: AudioFile is the store's relative reference,
/// AudioName the original file name shown to the user.
/// </summary>
public abstract class VoiceAudioRow : INotifyPropertyChanged
{
    private string _audioFile = "";
    private string _audioName = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public string AudioFile { get => _audioFile; set => SetField(ref _audioFile, value); }
    public string AudioName { get => _audioName; set => SetField(ref _audioName, value); }

    /// <summary>
    /// Raises PropertyChanged only when the value really changes.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new(propertyName));
        return true;
    }
}

/// <summary>
/// One saved reply rule with its voice binding; only Mode and the recording are edited here.
/// </summary>
public sealed class VoiceReplyRow : VoiceAudioRow
{
    private VoiceReplyMode _mode;

    public string RuleKey { get; init; } = "";
    public string Questions { get; init; } = "";
    public string Answer { get; init; } = "";
    public VoiceReplyMode Mode { get => _mode; set => SetField(ref _mode, value); }
}

/// <summary>
/// One spoken command. A new row gets a fresh Id, is enabled, and starts with the cooldown that
/// VoiceCommandRule defaults to. Examples holds one phrase per line and CooldownSeconds the raw
/// text typed, parsed when the page saves.
/// </summary>
public sealed class VoiceCommandRow : VoiceAudioRow
{
    private static readonly string DefaultCooldown = new VoiceCommandRule("", "", [], "").CooldownSeconds.ToString();
    private string _name = "";
    private bool _enabled = true;
    private string _examples = "";
    private string _cooldownSeconds = DefaultCooldown;

    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get => _name; set => SetField(ref _name, value); }
    public bool Enabled { get => _enabled; set => SetField(ref _enabled, value); }
    public string Examples { get => _examples; set => SetField(ref _examples, value); }
    public string CooldownSeconds { get => _cooldownSeconds; set => SetField(ref _cooldownSeconds, value); }
}
