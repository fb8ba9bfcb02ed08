namespace DouyinInteraction.Core.Ai;

/// <summary>
/// Generates script lines, replies or minor comments for a product.
/// </summary>
public interface IAiGenerationService
{
    Task<AiGenerationResult> GenerateAsync(AiGenerationRequest request, CancellationToken cancellationToken);
}
