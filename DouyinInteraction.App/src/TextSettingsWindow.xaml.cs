/*
 * Edits either live script lines or keyword-to-reply rules, can append AI-generated text, and
 * validates the text before returning it. The constructor strips template hints from the incoming
 * text and sets the titles by kind. The AI button sends the product name and current editor text
 * to the generation service and appends a non-empty result. Save normalizes the text through
 * SettingsTextValidator and sets ResultText and DialogResult only when it is valid. Closing the
 * window cancels any generation still in flight.
 */
using System.Windows;
using System.Windows.Controls;
using DouyinInteraction.Core.Ai;
using DouyinInteraction.Core.Configuration;

namespace DouyinInteraction.App;

public partial class TextSettingsWindow : Window
{
    private readonly IAiGenerationService _aiGenerationService;
    private readonly TextSettingsKind _kind;
    /// <summary>
    /// One source covers the whole window lifetime and is cancelled once, on Closed.
    /// </summary>
    private readonly CancellationTokenSource _generationCancellation = new();

    public TextSettingsWindow(
        TextSettingsKind kind,
        string currentText,
        IAiGenerationService aiGenerationService)
    {
        InitializeComponent();
        _kind = kind;
        _aiGenerationService = aiGenerationService;
        EditorBox.Text = SettingsTextValidator.RemoveTemplateHints(currentText);
        Closed += (_, _) => _generationCancellation.Cancel();
        // Any kind other than Script is treated as the reply editor, both here and when building
        // the AI request.
        if (kind == TextSettingsKind.Script)
        {
            Title = "文字场控";
            TitleText.Text = "文字场控";
            DescriptionText.Text = "保存后立即生效。";
            HintText.Visibility = Visibility.Collapsed;
        }
        else
        {
            Title = "文字回复";
            TitleText.Text = "文字回复";
            DescriptionText.Text = "每行一条回复规则，继续使用“关键词1 关键词2 ---- 回复内容”格式。";
            HintText.Text = "格式：关键词1 关键词2 ---- 回复内容";
        }
    }

    public string ResultText { get; private set; } = "";

    private async void AiButton_Click(object sender, RoutedEventArgs e)
    {
        var productName = ProductNameBox.Text.Trim();
        // Trimming first means a whitespace-only name counts as empty.
        if (productName.Length == 0)
        {
            MessageBox.Show(this, "请先填写商品或服务名称。", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            ProductNameBox.Focus();
            return;
        }
        var button = (Button)sender;

        // Disabling the button blocks a second request while one is pending.
        button.IsEnabled = false;
        button.Content = "生成中";
        try
        {
            var request = new AiGenerationRequest(
                _kind == TextSettingsKind.Script
                    ? AiGenerationKind.Script
                    : AiGenerationKind.Reply,
                "",
                productName,
                new[] { productName },
                EditorBox.Text,
                "");
            var result = await _aiGenerationService.GenerateAsync(
                    request,
                    _generationCancellation.Token)
                .ConfigureAwait(true);
            // If the window closed during the await, skip updating the editor or showing a message
            // box.
            if (_generationCancellation.IsCancellationRequested)
            {
                return;
            }

            // When the service is unconfigured or returns blank text, its Message is shown instead
            // of editing the text.
            if (result.IsConfigured && !string.IsNullOrWhiteSpace(result.Text))
            {
                // Empty parts are dropped before joining. An empty editor plus result "A" gives
                // "A", not a leading newline, and "x\n" plus " y " gives "x\ny".
                EditorBox.Text = string.Join(
                    "\n",
                    new[] { EditorBox.Text.TrimEnd(), result.Text.Trim() }
                        .Where(text => text.Length > 0));
                return;
            }

            MessageBox.Show(this, result.Message, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException) when (_generationCancellation.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the button is always
            // restored.
            button.IsEnabled = true;
            button.Content = "AI";
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Uses the validator that matches the kind.
        var validation = _kind == TextSettingsKind.Script
            ? SettingsTextValidator.Scripts(EditorBox.Text)
            : SettingsTextValidator.Replies(EditorBox.Text);
        // The editor is updated with the validator's output even when validation fails, so the
        // user sees the normalized text next to the error.
        EditorBox.Text = validation.Text;
        if (!validation.IsValid)
        {
            MessageBox.Show(this, validation.ErrorMessage, "格式有误，尚未保存", MessageBoxButton.OK, MessageBoxImage.Warning);
            EditorBox.Focus();
            return;
        }

        ResultText = validation.Text;
        // A corrected but valid text is saved, and the user is told what was changed.
        if (validation.WasCorrected)
        {
            MessageBox.Show(this, validation.CorrectionMessage, "格式已自动纠正", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
