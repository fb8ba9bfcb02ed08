namespace DouyinInteraction.Core.Automation;

// SHELL: to be written (issue 2).
public sealed class BrowserWindowController
{
}
