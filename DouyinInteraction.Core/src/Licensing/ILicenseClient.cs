/*
 * Licensing calls: activation by code and heartbeat by token both return a
 * LicenseValidationResult, and both carry a session id. Feedback reports its success as a bool.
 * All three take the device fingerprint, the client version and a cancellation token.
 */
namespace DouyinInteraction.Core.Licensing;

public interface ILicenseClient
{
    Task<LicenseValidationResult> ActivateAsync(
        string activationCode,
        string deviceFingerprint,
        string clientVersion,
        string sessionId,
        CancellationToken cancellationToken);

    Task<LicenseValidationResult> HeartbeatAsync(
        string token,
        string deviceFingerprint,
        string clientVersion,
        string sessionId,
        CancellationToken cancellationToken);

    Task<bool> SubmitFeedbackAsync(
        string content,
        string phone,
        string clientVersion,
        string deviceFingerprint,
        string token,
        CancellationToken cancellationToken);
}
