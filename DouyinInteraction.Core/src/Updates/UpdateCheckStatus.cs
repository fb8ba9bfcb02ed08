/*
 * Possible outcomes of an update check, including configuration, manifest and network failures.
 */
namespace DouyinInteraction.Core.Updates;

public enum UpdateCheckStatus
{
    NotConfigured,
    UpToDate,
    UpdateAvailable,
    InvalidManifest,
    NetworkError
}
