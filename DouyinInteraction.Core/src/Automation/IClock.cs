/*
 * Supplies the current UTC time through an interface, so the source can be replaced.
 */
namespace DouyinInteraction.Core.Automation;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
