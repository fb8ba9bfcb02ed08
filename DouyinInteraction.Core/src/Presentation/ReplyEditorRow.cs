/*
 * Shows one reply rule as an editable row of question text and reply, and turns it back into a
 * single rule line. Keywords are joined with a full-width semicolon for editing. When the text is
 * unchanged, ToLine reuses the original keyword list; otherwise it splits the text again on
 * full-width or ASCII semicolons.
 */
using System.ComponentModel;
using DouyinInteraction.Core.Configuration;
using DouyinInteraction.Core.Models;

namespace DouyinInteraction.Core.Presentation;

public sealed class ReplyEditorRow : INotifyPropertyChanged
{
    private readonly IReadOnlyList<string> _originalQuestions;
    private readonly string _originalQuestionText;
    private string _questionText;
    private string _reply;

    public int SourceIndex { get; }
    public string? Intent { get; }
    public event PropertyChangedEventHandler? PropertyChanged;

    public ReplyEditorRow(ReplyRule rule, int sourceIndex)
    {
        SourceIndex = sourceIndex;
        Intent = rule.Intent;
        _originalQuestions = rule.Keywords;
        _originalQuestionText = _questionText = string.Join("；", rule.Keywords);
        _reply = rule.Reply;
    }

    public string Questions
    {
        get => _questionText;
        set
        {
            if (_questionText == value) return;
            _questionText = value;
            PropertyChanged?.Invoke(this, new(nameof(Questions)));
        }
    }

    public string Reply
    {
        get => _reply;
        set
        {
            if (_reply == value) return;
            _reply = value;
            PropertyChanged?.Invoke(this, new(nameof(Reply)));
        }
    }

    public string ToLine()
    {
        // A row with both questions and reply blank becomes an empty string.
        if (string.IsNullOrWhiteSpace(Questions) && string.IsNullOrWhiteSpace(Reply))
            return "";
        // Example: edited text "a; b；；c " splits into a, b and c, trimmed, with the empty entry
        // dropped.
        IReadOnlyList<string> questions = Questions == _originalQuestionText
            ? _originalQuestions
            : Questions.Split(['；', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var intent = string.IsNullOrWhiteSpace(Intent) ? "" : $"[{Intent}] ";
        // Output is the optional bracketed intent, then the formatted questions joined by spaces,
        // the separator, and the trimmed reply.
        return intent +
               string.Join(
                   " ",
                   questions.Select(SettingsTextValidator.FormatReplyExample)) +
               " ---- " +
               Reply.Trim();
    }
}
