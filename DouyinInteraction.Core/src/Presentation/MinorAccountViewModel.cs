/*
 * Holds one minor account's saved settings and live run state for a bound view, and raises change
 * notifications so the view refreshes. Settings go in and out through FromConfig and ToConfig,
 * while run state drives the derived status text and brush key. Setting RunState notifies those
 * derived properties. Setting NextSendAt notifies only itself, so callers use
 * RefreshRunStateDisplay to update the countdown text.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DouyinInteraction.Core.Models;

namespace DouyinInteraction.Core.Presentation;

public sealed class MinorAccountViewModel : INotifyPropertyChanged
{
    private bool _enabled;
    /// <summary>
    /// A new account starts Paused, so it shows the paused or countdown text until its state is
    /// set.
    /// </summary>
    private MinorAccountRunState _runState = MinorAccountRunState.Paused;
    private string _displayName = "";
    private DateTimeOffset? _nextSendAt;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? LastLoginAt { get; init; }

    public string DisplayName
    {
        get => _displayName;
        set => SetField(ref _displayName, value);
    }

    public bool Enabled
    {
        get => _enabled;
        set => SetField(ref _enabled, value);
    }

    public MinorAccountRunState RunState
    {
        get => _runState;
        set
        {
            if (SetField(ref _runState, value))
                RefreshRunStateDisplay();
        }
    }

    public DateTimeOffset? NextSendAt
    {
        get => _nextSendAt;
        set
        {
            // Unlike the other setters, this notifies even when the value is unchanged, and it
            // does not notify RunStateText.
            _nextSendAt = value;
            PropertyChanged?.Invoke(this, new(nameof(NextSendAt)));
        }
    }
    public string RunStateText => RunState switch
    {
        MinorAccountRunState.NotLoggedIn => "需要登录",
        MinorAccountRunState.Offline => "未开播",
        MinorAccountRunState.TargetUnavailable => "入口未获取",
        MinorAccountRunState.Sending => "发送中",
        _ => PausedText
    };

    /// <summary>
    /// Reads the clock each time it is evaluated. Example: a NextSendAt 2.3 seconds ahead gives a
    /// remaining time of 2.3 s, which rounds up to 3 in the countdown label. A past or null time
    /// gives the plain paused label.
    /// </summary>
    private string PausedText
    {
        get
        {
            if (NextSendAt is { } next)
            {
                var remaining = next - DateTimeOffset.UtcNow;
                if (remaining > TimeSpan.Zero)
                    return $"等待发送 · {Math.Ceiling(remaining.TotalSeconds):0}秒";
            }
            return "暂停中";
        }
    }

    public string RunStateBrushKey => RunState switch
    {
        MinorAccountRunState.NotLoggedIn => "ErrorBrush",
        MinorAccountRunState.Offline => "WarningBrush",
        MinorAccountRunState.TargetUnavailable => "WarningBrush",
        MinorAccountRunState.Sending => "SuccessBrush",
        _ => "MutedBrush"
    };

    public string LastLoginText => LastLoginAt is { } at
        ? $"上次登录 {at.LocalDateTime:yyyy-MM-dd HH:mm}"
        : "未登录";

    /// <summary>
    /// RunState and NextSendAt are not stored in config, so an instance built here starts Paused
    /// with no send time.
    /// </summary>
    public static MinorAccountViewModel FromConfig(MinorAccountConfig config) => new()
    {
        Id = config.Id,
        DisplayName = config.DisplayName,
        Enabled = config.Enabled,
        CreatedAt = config.CreatedAt,
        LastLoginAt = config.LastLoginAt
    };

    public MinorAccountConfig ToConfig() => new(
        Id, DisplayName, Enabled, CreatedAt, LastLoginAt);

    /// <summary>
    /// Bindings re-read the clock-based countdown only when this is raised, so call it after
    /// NextSendAt changes or on a timer.
    /// </summary>
    public void RefreshRunStateDisplay()
    {
        PropertyChanged?.Invoke(this, new(nameof(RunStateText)));
        PropertyChanged?.Invoke(this, new(nameof(RunStateBrushKey)));
    }

    /// <summary>
    /// Returns whether the value changed, so RunState refreshes its derived text only on a real
    /// change. The property name is taken from the calling member.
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
