/*
 * Wraps one editable script line and whether it is pinned; a pin is allowed only while the text
 * validates to exactly one line. Editing Text drops a pin that no longer qualifies before
 * announcing Text and CanPin. CanonicalText returns the validated single line, or an empty string
 * otherwise.
 */
using System.ComponentModel;
using DouyinInteraction.Core.Configuration;

namespace DouyinInteraction.Core.Presentation;

public sealed class ScriptLineViewModel : INotifyPropertyChanged
{
    private string _text;
    private bool _isPinned;

    public ScriptLineViewModel(string text) => _text = text;
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Text
    {
        get => _text;
        set
        {
            if (_text == value) return;
            _text = value;
            // This runs before the notifications, so observers never see a pin on text that cannot
            // hold one.
            if (!CanPin) IsPinned = false;
            PropertyChanged?.Invoke(this, new(nameof(Text)));
            PropertyChanged?.Invoke(this, new(nameof(CanPin)));
        }
    }

    public string CanonicalText =>
        SettingsTextValidator.Scripts(Text).Lines is [var line] ? line : "";

    public bool CanPin => SettingsTextValidator.Scripts(Text) is { IsValid: true, Lines.Count: 1 };

    public bool IsPinned
    {
        get => _isPinned;
        set
        {
            // A line that no longer fills the one-entry slot cannot own a pin.
            value &= CanPin;
            if (_isPinned == value) return;
            _isPinned = value;
            PropertyChanged?.Invoke(this, new(nameof(IsPinned)));
        }
    }
}
