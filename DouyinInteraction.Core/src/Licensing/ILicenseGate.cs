/*
 * Exposes authorization and license state, raising LicenseChanged with the new state.
 */
namespace DouyinInteraction.Core.Licensing;

public interface ILicenseGate
{
    bool IsAuthorized { get; }
    LicenseState State { get; }
    event EventHandler<LicenseState> LicenseChanged;
}
