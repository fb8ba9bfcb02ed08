/*
 * Extends ILicenseGate with start and stop, activation by code, importing an already validated
 * result as the authorized state, and feedback; none of these take fingerprint or version
 * parameters.
 */
namespace DouyinInteraction.Core.Licensing;

public interface ILicenseService : ILicenseGate
{
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync();
    Task<LicenseValidationResult> ActivateAsync(string activationCode, CancellationToken cancellationToken);
    Task ImportAuthorizedStateAsync(LicenseValidationResult result, CancellationToken cancellationToken);
    Task<bool> SubmitFeedbackAsync(string content, string phone, CancellationToken cancellationToken);
}
