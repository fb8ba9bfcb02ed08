/*
 * Immutable per-account settings; both constructors stamp a creation time when none is supplied.
 */
namespace DouyinInteraction.Core.Models;

public sealed record MinorAccountConfig
{
    /// <summary>
    /// Parameterless path, used for example by object initializers, yields an empty id and name
    /// with the account enabled.
    /// </summary>
    public MinorAccountConfig()
        : this(string.Empty, string.Empty, true, null, null)
    {
    }

    public MinorAccountConfig(
        string Id,
        string DisplayName,
        bool Enabled = true,
        DateTimeOffset? CreatedAt = null,
        DateTimeOffset? LastLoginAt = null)
    {
        this.Id = Id;
        this.DisplayName = DisplayName;
        this.Enabled = Enabled;
        // An omitted creation time becomes the current UTC instant at construction.
        this.CreatedAt = CreatedAt ?? DateTimeOffset.UtcNow;
        this.LastLoginAt = LastLoginAt;
    }

    public string Id { get; init; }
    public string DisplayName { get; init; }
    public bool Enabled { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? LastLoginAt { get; init; }
}
