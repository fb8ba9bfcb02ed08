/*
 * Holds optional overrides for the data root and install location.
 */
namespace DouyinInteraction.Core.Configuration;

public sealed record InstalledDataRegistration(string? DataRoot = null, string? InstallLocation = null);
