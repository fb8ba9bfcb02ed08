namespace DouyinInteraction.Core.Ai;

/// <summary>
/// What to generate, for which product, with the keywords to cover and the text already written.
/// </summary>
public sealed record AiGenerationRequest(
    AiGenerationKind Kind,
    string Category,
    string ProductName,
    IReadOnlyList<string> Keywords,
    string ExistingText,
    string Requirements);
