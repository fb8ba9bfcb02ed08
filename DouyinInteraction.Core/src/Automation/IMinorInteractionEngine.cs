using DouyinInteraction.Core.Models;

namespace DouyinInteraction.Core.Automation;

/// <summary>
/// Keeps the helper accounts' settings, account list and comment text, and each account's own
/// browser for logging in and showing or hiding it.
/// </summary>
public interface IMinorInteractionEngine
{
    Task<MinorSettingsSnapshot> LoadSettingsAsync(CancellationToken cancellationToken);
    Task SaveSettingsAsync(MinorSettingsSnapshot snapshot, CancellationToken cancellationToken);
    Task AddAccountAsync(string displayName, CancellationToken cancellationToken);
    Task RemoveAccountAsync(string accountId, CancellationToken cancellationToken);
    Task LoginAccountAsync(string accountId, CancellationToken cancellationToken);
    Task<bool> ShowAccountBrowserAsync(string accountId);
    Task<bool> HideAccountBrowserAsync(string accountId);
}
