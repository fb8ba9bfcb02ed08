/*
 * Fetches renewal plan options and creates an order for a plan, tied to the device, current token,
 * version and session. It then queries that order's status by order id with the same device and
 * session.
 */
namespace DouyinInteraction.Core.Licensing;

public interface IRenewalClient
{
    Task<IReadOnlyList<RenewalPlanOption>> GetPlansAsync(
        CancellationToken cancellationToken);

    Task<RenewalOrderResult> CreateOrderAsync(
        string plan,
        string deviceFingerprint,
        string currentToken,
        string clientVersion,
        string sessionId,
        CancellationToken cancellationToken);

    Task<RenewalOrderStatusResult> GetOrderStatusAsync(
        string orderId,
        string deviceFingerprint,
        string sessionId,
        CancellationToken cancellationToken);
}
