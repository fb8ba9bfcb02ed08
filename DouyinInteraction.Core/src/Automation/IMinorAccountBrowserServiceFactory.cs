using DouyinInteraction.Core.Models;

namespace DouyinInteraction.Core.Automation;

/// <summary>
/// Creates the browser service of one helper account.
/// </summary>
public interface IMinorAccountBrowserServiceFactory
{
    IMinorAccountBrowserService Create(MinorAccountConfig account);
}
