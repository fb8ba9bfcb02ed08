using DouyinInteraction.Core.Automation;

namespace DouyinInteraction.Core.Licensing;

/// <summary>
/// Keeps the licence state. Authorised means the server confirmed a token during this run and its
/// expiry, read from the IClock, is still ahead: a cached token alone never authorises. Actions and
/// heartbeats run one at a time; LicenseChanged is raised only when the state or authorisation
/// changes, possibly on a pool thread.
/// </summary>
public sealed class LicenseManager : ILicenseService, IAsyncDisposable
{
    private static readonly TimeSpan DefaultHeartbeatInterval = TimeSpan.FromMinutes(1);
    private readonly LicenseManagerOptions _options;
    private readonly ILicenseClient _client;
    private readonly ILicenseStore _store;
    private readonly ILicenseRecoverySource _recoverySource;
    private readonly IDeviceFingerprintService _fingerprint;
    private readonly IClock _clock;
    private readonly Action<string>? _log;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private LicenseState _state = new();
    private bool _confirmed;
    private int _failures;
    private TimeSpan _serverInterval = DefaultHeartbeatInterval;
    private CancellationTokenSource? _loopStop;
    private Task? _loop;

    public LicenseManager(
        LicenseManagerOptions options,
        ILicenseClient client,
        ILicenseStore store,
        ILicenseRecoverySource recoverySource,
        IDeviceFingerprintService fingerprint,
        IClock clock,
        Action<string>? log = null)
    {
        _options = options;
        _client = client;
        _store = store;
        _recoverySource = recoverySource;
        _fingerprint = fingerprint;
        _clock = clock;
        _log = log;
    }

    public bool IsAuthorized
    {
        get
        {
            var state = _state;
            return _confirmed && !string.IsNullOrWhiteSpace(state.Token) && state.ExpiresAt > _clock.UtcNow;
        }
    }

    public LicenseState State => _state;

    public event EventHandler<LicenseState>? LicenseChanged;

    /// <summary>
    /// Loads the stored state and checks it once before returning: a held token by heartbeat,
    /// otherwise by recovery. The same check then repeats at the server's heartbeat interval, or at
    /// options.HeartbeatInterval when set, until StopAsync.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SetState(await _store.LoadAsync(cancellationToken).ConfigureAwait(false), confirmed: false);
            await CheckAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }

        _loopStop = new CancellationTokenSource();
        _loop = RunHeartbeatsAsync(_loopStop.Token);
    }

    public async Task StopAsync()
    {
        if (_loopStop is null || _loop is null) return;
        await _loopStop.CancelAsync().ConfigureAwait(false);
        await _loop.ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _loopStop?.Dispose();
    }

    /// <summary>
    /// A valid answer is stored and adopted (a store failure throws). A failed one (a client exception counts as
    /// network_error) leaves an authorised licence alone and otherwise records its reason.
    /// </summary>
    public async Task<LicenseValidationResult> ActivateAsync(string activationCode, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            LicenseValidationResult result;
            try
            {
                result = await _client.ActivateAsync(activationCode, _fingerprint.GetDeviceFingerprint(),
                    _options.ClientVersion, _options.SessionId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested)
            {
                Log($"LicenseActivationFailed: {error.GetType().Name}");
                result = LicenseValidationResult.Invalid("network_error");
            }

            if (result.Valid) await AdoptAsync(result, cancellationToken).ConfigureAwait(false);
            else if (!IsAuthorized) SetState(_state with { LastReason = result.Reason }, confirmed: false);
            return result;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Adopts and stores a result the caller already holds (such as a paid renewal's verified
    /// licence). A result that is not valid, or lacks token or expiry, throws ArgumentException.
    /// </summary>
    public async Task ImportAuthorizedStateAsync(LicenseValidationResult result, CancellationToken cancellationToken)
    {
        if (!result.Valid || string.IsNullOrWhiteSpace(result.Token) || result.ExpiresAt is null)
            throw new ArgumentException("只能导入有效的授权结果。", nameof(result));
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await AdoptAsync(result, cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public Task<bool> SubmitFeedbackAsync(string content, string phone, CancellationToken cancellationToken)
        => _client.SubmitFeedbackAsync(content, phone, _options.ClientVersion,
            _fingerprint.GetDeviceFingerprint(), _state.Token ?? string.Empty, cancellationToken);

    /// <summary>
    /// An error in one round is logged and the loop goes on, so the licence keeps being rechecked.
    /// </summary>
    private async Task RunHeartbeatsAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_options.HeartbeatInterval ?? _serverInterval, stop).ConfigureAwait(false);
                await _gate.WaitAsync(stop).ConfigureAwait(false);
                try { await CheckAsync(stop).ConfigureAwait(false); }
                finally { _gate.Release(); }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception error) { Log($"LicenseCheckFailed: {error.GetType().Name}"); }
        }
    }

    private Task CheckAsync(CancellationToken cancellationToken) => string.IsNullOrWhiteSpace(_state.Token)
        ? RecoverAsync(cancellationToken)
        : HeartbeatAsync(cancellationToken);

    /// <summary>
    /// A client exception, an HTTP error status (http_error) or an empty reply (empty_response) is a
    /// network failure. A confirmed licence survives up to options.MaxConsecutiveFailures of them in a
    /// row; the next one, or any failure before the server has confirmed the token, turns it
    /// unauthorised with network_error. An answer resets the count, and an invalid one turns it
    /// unauthorised at once with the server's reason. The stored cache is rewritten only with
    /// confirmed states.
    /// </summary>
    private async Task HeartbeatAsync(CancellationToken cancellationToken)
    {
        LicenseValidationResult result;
        string? failure = null;
        try
        {
            result = await _client.HeartbeatAsync(_state.Token!, _fingerprint.GetDeviceFingerprint(),
                _options.ClientVersion, _options.SessionId, cancellationToken).ConfigureAwait(false);
            if (result.Reason is "http_error" or "empty_response") failure = result.Reason;
        }
        catch (Exception error) when (!cancellationToken.IsCancellationRequested)
        {
            failure = error.GetType().Name;
            result = LicenseValidationResult.Invalid("network_error");
        }

        if (failure is not null)
        {
            Log($"LicenseHeartbeatFailed: {failure}; consecutive={_failures + 1}");
            if (++_failures > _options.MaxConsecutiveFailures || !_confirmed)
                SetState(_state with { LastReason = "network_error" }, confirmed: false);
            return;
        }

        _failures = 0;
        if (!result.Valid)
        {
            SetState(_state with { LastReason = result.Reason }, confirmed: false);
            return;
        }

        // A confirmed licence stays in force this run even when the cache cannot be rewritten.
        var state = new LicenseState(result.Token, result.ExpiresAt, _clock.UtcNow);
        Confirm(state, result.HeartbeatInterval);
        try { await _store.SaveAsync(state, cancellationToken).ConfigureAwait(false); }
        catch (Exception error) when (!cancellationToken.IsCancellationRequested)
        {
            Log($"LicenseCacheSaveFailed: {error.GetType().Name}");
        }
    }

    /// <summary>
    /// Offers each recovery candidate's token to the server in turn and adopts the first it accepts.
    /// A refused candidate leaves license_recovery_&lt;reason&gt;; a failed save leaves
    /// license_recovery_failed and stops the round. The candidates' files are never changed.
    /// </summary>
    private async Task RecoverAsync(CancellationToken cancellationToken)
    {
        var candidates = await _recoverySource.LoadCandidatesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var candidate in candidates)
        {
            LicenseValidationResult result;
            try
            {
                result = await _client.HeartbeatAsync(candidate.State.Token!, _fingerprint.GetDeviceFingerprint(),
                    _options.ClientVersion, _options.SessionId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                result = LicenseValidationResult.Invalid("network_error");
            }

            Log($"LicenseRecovery source={candidate.SourceLabel}; valid={result.Valid}; reason={result.Reason}");
            if (!result.Valid)
            {
                SetState(_state with { LastReason = "license_recovery_" + (result.Reason ?? "invalid") }, confirmed: false);
                continue;
            }

            try { await AdoptAsync(result, cancellationToken).ConfigureAwait(false); }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested)
            {
                Log($"LicenseRecoverySaveFailed: {error.GetType().Name}");
                SetState(new LicenseState(LastReason: "license_recovery_failed"), confirmed: false);
            }
            return;
        }
    }

    /// <summary>
    /// Stores a valid result, then takes it as the confirmed state; a store failure throws and
    /// leaves the state as it was.
    /// </summary>
    private async Task AdoptAsync(LicenseValidationResult result, CancellationToken cancellationToken)
    {
        var state = new LicenseState(result.Token, result.ExpiresAt, _clock.UtcNow);
        await _store.SaveAsync(state, cancellationToken).ConfigureAwait(false);
        Confirm(state, result.HeartbeatInterval);
    }

    private void Confirm(LicenseState state, TimeSpan? heartbeatInterval)
    {
        _failures = 0;
        if (heartbeatInterval is { } interval) _serverInterval = interval;
        SetState(state, confirmed: true);
    }

    private void SetState(LicenseState state, bool confirmed)
    {
        var changed = state != _state || confirmed != _confirmed;
        _state = state;
        _confirmed = confirmed;
        if (changed) LicenseChanged?.Invoke(this, state);
    }

    private void Log(string message)
    {
        // A throwing logger must not break a licence check.
        try { _log?.Invoke(message); }
        catch { }
    }
}
