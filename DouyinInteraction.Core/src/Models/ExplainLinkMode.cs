/*
 * Two enums: how explaining runs, and whether a link is explained once or in a loop.
 */
namespace DouyinInteraction.Core.Models;

public enum ExplainMode
{
    Single,
    RangeLoop,
    AutoPass
}

public enum ExplainLinkMode
{
    Single,
    Loop
}
