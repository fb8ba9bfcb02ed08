/*
 * Immutable status snapshot covering account counts, per-account states and the next scheduled
 * send; the constructor supplies defaults.
 */
namespace DouyinInteraction.Core.Models;

public sealed record MinorInteractionStatus
{
    public MinorInteractionStatus(
        bool enabled = true,
        bool running = false,
        int totalAccounts = 0,
        int enabledAccounts = 0,
        string lastMessage = "",
        IReadOnlyDictionary<string, MinorAccountRunState>? accountStates = null,
        string? nextAccountId = null,
        DateTimeOffset? nextSendAt = null)
    {
        Enabled = enabled;
        Running = running;
        TotalAccounts = totalAccounts;
        EnabledAccounts = enabledAccounts;
        LastMessage = lastMessage;
        // A null map becomes a fresh empty dictionary, so callers can enumerate states without a
        // null check.
        AccountStates = accountStates ?? new Dictionary<string, MinorAccountRunState>();
        NextAccountId = nextAccountId;
        NextSendAt = nextSendAt;
    }

    public bool Enabled { get; init; }

    public bool Running { get; init; }

    public int TotalAccounts { get; init; }

    public int EnabledAccounts { get; init; }

    public string LastMessage { get; init; }

    public IReadOnlyDictionary<string, MinorAccountRunState> AccountStates { get; init; }

    public string? NextAccountId { get; init; }

    public DateTimeOffset? NextSendAt { get; init; }

    /// <summary>
    /// Outside the constructor, so it stays false unless set through an object initializer or
    /// with-expression.
    /// </summary>
    public bool AuthorizationBlocked { get; init; }
}
