namespace DouyinInteraction.Core.Licensing;

/// <summary>
/// The cached licence: its token, expiry, the last time the server confirmed it and the last reason.
/// </summary>
public sealed record LicenseState(
    string? Token = null,
    DateTimeOffset? ExpiresAt = null,
    DateTimeOffset? LastVerifiedAt = null,
    string? LastReason = null);
