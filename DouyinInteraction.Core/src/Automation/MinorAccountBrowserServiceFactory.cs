/*
 * Builds a browser service for each minor account config, giving every service the paths stored at
 * construction and its own new window controller.
 */
using DouyinInteraction.Core.Configuration;
using DouyinInteraction.Core.Models;

namespace DouyinInteraction.Core.Automation;

public sealed class MinorAccountBrowserServiceFactory : IMinorAccountBrowserServiceFactory
{
    private readonly AppPaths _paths;
    public MinorAccountBrowserServiceFactory(AppPaths paths)
    {
        _paths = paths;
    }

    public IMinorAccountBrowserService Create(MinorAccountConfig account)
    {
        // Each call creates a fresh BrowserWindowController, so services never share one.
        return new MinorAccountBrowserService(_paths, account, new BrowserWindowController());
    }
}
