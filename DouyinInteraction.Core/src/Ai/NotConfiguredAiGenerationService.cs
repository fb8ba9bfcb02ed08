/*
 * Answers every generation request at once with IsConfigured false, empty text and a fixed notice,
 * ignoring both the request and the token.
 */
namespace DouyinInteraction.Core.Ai;

public sealed class NotConfiguredAiGenerationService : IAiGenerationService
{
    private const string NotConfiguredMessage = "AI 服务暂未配置，后续接入验证服务器后启用。";

    public Task<AiGenerationResult> GenerateAsync(
        AiGenerationRequest request,
        CancellationToken cancellationToken)
    {
        // Returns an already completed task, so awaiting callers continue without waiting.
        return Task.FromResult(new AiGenerationResult(
            IsConfigured: false,
            Text: string.Empty,
            Message: NotConfiguredMessage));
    }
}
