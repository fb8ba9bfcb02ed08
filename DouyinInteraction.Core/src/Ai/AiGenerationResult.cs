/*
 * Result of a generation: whether it was configured, the text and a message.
 */
namespace DouyinInteraction.Core.Ai;

public sealed record AiGenerationResult(
    bool IsConfigured,
    string Text,
    string Message);
