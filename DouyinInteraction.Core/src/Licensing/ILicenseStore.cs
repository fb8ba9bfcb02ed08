/*
 * Loads and saves a LicenseState asynchronously, each call taking a cancellation token.
 */
namespace DouyinInteraction.Core.Licensing;

public interface ILicenseStore
{
    Task<LicenseState> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(LicenseState state, CancellationToken cancellationToken);
}
