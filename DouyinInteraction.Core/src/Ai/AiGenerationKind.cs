/*
 * Names the three kinds of text an AI generation can produce.
 */
namespace DouyinInteraction.Core.Ai;

public enum AiGenerationKind
{
    Script,
    Reply,
    MinorComment
}
