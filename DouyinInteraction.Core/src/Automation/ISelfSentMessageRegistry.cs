/*
 * Remembers texts that were sent, so later texts can be checked against them.
 */
namespace DouyinInteraction.Core.Automation;

public interface ISelfSentMessageRegistry
{
    void Remember(string text);
    bool IsSelfSent(string text);
}
