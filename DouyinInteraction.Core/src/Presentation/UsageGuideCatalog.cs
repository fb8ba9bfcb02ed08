/*
 * Immutable records for guide topics, each a title with headed text entries.
 */
namespace DouyinInteraction.Core.Presentation;

public sealed record UsageGuideTopic(
    string Title,
    IReadOnlyList<UsageGuideEntry> Entries);

public sealed record UsageGuideEntry(string Heading, string Text);
