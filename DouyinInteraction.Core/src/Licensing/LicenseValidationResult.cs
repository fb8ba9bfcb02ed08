namespace DouyinInteraction.Core.Licensing;

/// <summary>
/// A server's verdict on a licence: valid with token, expiry and heartbeat interval, or invalid with
/// a reason.
/// </summary>
public sealed record LicenseValidationResult(
    bool Valid,
    string? Token = null,
    DateTimeOffset? ExpiresAt = null,
    TimeSpan? HeartbeatInterval = null,
    string? Reason = null)
{
    public static LicenseValidationResult Invalid(string? reason) => new(false, Reason: reason);

    public static LicenseValidationResult Success(string token, DateTimeOffset expiresAt, TimeSpan heartbeat)
        => new(true, token, expiresAt, heartbeat);
}
