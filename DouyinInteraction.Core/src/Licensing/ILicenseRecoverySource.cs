/*
 * Loads a read-only list of license recovery candidates, asynchronously.
 */
namespace DouyinInteraction.Core.Licensing;

public interface ILicenseRecoverySource
{
    Task<IReadOnlyList<LicenseRecoveryCandidate>> LoadCandidatesAsync(
        CancellationToken cancellationToken);
}
