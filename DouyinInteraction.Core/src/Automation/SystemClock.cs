/*
 * Provides the real current UTC time as the IClock source.
 */
namespace DouyinInteraction.Core.Automation;

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
