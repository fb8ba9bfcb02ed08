/*
 * Contract for the automation engine: login, start, pause and stop control, browser toggling, and
 * loading or saving the config, the script text and the reply text. Progress reaches callers
 * through five events that carry log lines, comments, metrics, the account name and the status.
 */
using DouyinInteraction.Core.Models;

namespace DouyinInteraction.Core.Automation;

public interface IInteractionEngine
{
    event EventHandler<string> LogReceived;
    event EventHandler<CommentLogEntry> CommentReceived;
    event EventHandler<LiveMetrics> MetricsUpdated;
    /// <summary>
    /// Declared nullable, unlike the other four events.
    /// </summary>
    event EventHandler<string>? AccountNameUpdated;
    event EventHandler<InteractionStatus> StatusChanged;

    Task LoginAsync(CancellationToken cancellationToken);
    Task StartAsync(CancellationToken cancellationToken);
    Task PauseAsync();
    Task StopAsync();
    Task<bool> ToggleBrowserAsync();
    Task<AppConfig> LoadConfigAsync(CancellationToken cancellationToken);
    Task SaveConfigAsync(AppConfig config, CancellationToken cancellationToken);
    Task<string> LoadScriptTextAsync(CancellationToken cancellationToken);
    Task SaveScriptTextAsync(string text, CancellationToken cancellationToken);
    Task<string> LoadReplyTextAsync(CancellationToken cancellationToken);
    Task SaveReplyTextAsync(string text, CancellationToken cancellationToken);
}
