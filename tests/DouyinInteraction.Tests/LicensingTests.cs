/*
 * Exercises licence handling end to end: HttpLicenseClient and HttpRenewalClient against a server
 * from LicenseServerStandIn, and LicenseManager wired to in-memory or file-backed stores, recovery
 * sources and a settable clock. Manager builds each LicenseManager with default options, a
 * DeviceFingerprintService and a FakeClock fixed at Now, unless a clock is passed in.
 * ScriptedClient answers heartbeats by call number, MemoryStore can be told to fail on save, and
 * NoCandidates offers nothing to recover. Every test writes under _root, which Dispose deletes
 * recursively.
 */
using System.Security.Cryptography;
using DouyinInteraction.Core.Automation;
using DouyinInteraction.Core.Licensing;
using DouyinInteraction.Stubs;

namespace DouyinInteraction.Tests;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// A fixed instant, so expiry times and the states built from it compare exactly across
    /// asserts.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own fresh directory.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("licensing-tests-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task RefusingStandInKeepsServiceUnauthorised()
    {
        await using var server = await LicenseServerStandIn.StartAsync(0);
        // The key is generated here and never given to the server, so nothing the server signs can
        // verify against it, which the signature_invalid reason confirms.
        using var key = RSA.Create(2048);
        var client = new HttpLicenseClient(new HttpClient(), new LicenseClientOptions(server.BaseUri, key.ExportSubjectPublicKeyInfoPem()));
        // The cached token expires 30 days after Now; a failed verification must neither authorise
        // with it nor replace it.
        var cached = new LicenseState("cached", Now.AddDays(30), Now.AddDays(-1));
        var store = new MemoryStore(cached);
        await using var manager = Manager(client, store, new NoCandidates());

        await manager.StartAsync(default);

        Assert.False(manager.IsAuthorized);
        Assert.Equal("signature_invalid", manager.State.LastReason);
        // LicenseFailureMessages.Describe turns the stored LastReason into the user-facing text.
        Assert.Equal("授权响应签名校验失败，请联系技术支持核查。", LicenseFailureMessages.Describe(manager.State));
        Assert.False((await manager.ActivateAsync("ANY-CODE", default)).Valid);
        Assert.False(manager.IsAuthorized);
        // Assert.Same proves SaveAsync never stored another object, so the refused responses left
        // the cached state untouched.
        Assert.Same(cached, store.State);
    }

    [Fact]
    public async Task RenewalPaidOnlyByTestIsVerifiedThenImportedAndReadBack()
    {
        await using var server = await LicenseServerStandIn.StartAsync(0);
        using var key = RSA.Create(2048);
        var renewal = new HttpRenewalClient(new HttpClient(), new RenewalClientOptions(server.BaseUri, key.ExportSubjectPublicKeyInfoPem()));

        // The Quarter plan is priced at 26900 cents (269.00). The order starts unpaid, and its QR
        // code URI points under the server's base address.
        Assert.Equal(RenewalPlanDefaults.RetailPlans, await renewal.GetPlansAsync(default));
        var order = await renewal.CreateOrderAsync("Quarter", "device-1", "old", "3.0.0", "s1", default);
        Assert.Equal(("unpaid", 26900), (order.Status, order.AmountCents));
        Assert.StartsWith(server.BaseUri.ToString(), order.QrCodeUri.ToString());
        var unpaid = await renewal.GetOrderStatusAsync(order.Id, "device-1", "s1", default);
        Assert.Equal("unpaid", unpaid.Status);
        Assert.False(unpaid.License.Valid);

        // MarkPaid signs with the configured key, so the next status poll reports paid and carries
        // a licence that verifies.
        server.MarkPaid(order.Id, key);
        var paid = await renewal.GetOrderStatusAsync(order.Id, "device-1", "s1", default);
        Assert.Equal("paid", paid.Status);
        Assert.True(paid.License.Valid);

        // Paid, but signed by a key other than the configured one: the licence is refused.
        var forged = await renewal.CreateOrderAsync("Month", "device-1", "old", "3.0.0", "s1", default);
        using var otherKey = RSA.Create(2048);
        server.MarkPaid(forged.Id, otherKey);
        var forgedStatus = await renewal.GetOrderStatusAsync(forged.Id, "device-1", "s1", default);
        Assert.Equal(("paid", false, "signature_invalid"), (forgedStatus.Status, forgedStatus.License.Valid, forgedStatus.License.Reason));
        // A Lifetime order and a status poll from a device other than the one that placed the
        // order both surface as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => renewal.CreateOrderAsync("Lifetime", "device-1", "old", "3.0.0", "s1", default));
        await Assert.ThrowsAsync<HttpRequestException>(() => renewal.GetOrderStatusAsync(order.Id, "device-2", "s1", default));

        // The renewal window hands the verified licence to the service, which stores it.
        string Install() => Path.Combine(_root, "install", "license.dat");
        string Durable() => Path.Combine(_root, "durable", "license.dat");
        var clock = new FakeClock(DateTimeOffset.UtcNow);
        // ScriptedClient throws if it is ever called, so any authorisation here can only come from
        // the imports, not from a heartbeat.
        await using var manager = Manager(new ScriptedClient((_, _) => throw new InvalidOperationException()),
            new InstallationLicenseStore(Install(), Durable()), new NoCandidates(), clock: clock);
        var changes = 0;
        manager.LicenseChanged += (_, _) => changes++;
        // The forged licence is rejected with ArgumentException. Importing the same paid licence
        // twice raises LicenseChanged only once, so changes ends at 1.
        await Assert.ThrowsAsync<ArgumentException>(() => manager.ImportAuthorizedStateAsync(forgedStatus.License, default));
        await manager.ImportAuthorizedStateAsync(paid.License, default);
        await manager.ImportAuthorizedStateAsync(paid.License, default);

        Assert.True(manager.IsAuthorized);
        Assert.Equal(1, changes);
        var reloaded = await new InstallationLicenseStore(Install(), Durable()).LoadAsync(default);
        // The stored state holds the paid token and expiry, with the clock's current time as its
        // third value.
        Assert.Equal(new LicenseState(paid.License.Token, paid.License.ExpiresAt, clock.UtcNow), reloaded);
        Assert.True(File.Exists(Install()));
        // Setting the clock to the exact expiry instant already revokes, so expiry is exclusive.
        clock.UtcNow = paid.License.ExpiresAt!.Value;
        Assert.False(manager.IsAuthorized);
    }

    [Fact]
    public async Task RecoveryAdoptsFirstOlderCacheTheServerAccepts()
    {
        // The canonical cache sits in app_data. A .bak beside it holds a token the server refuses,
        // and the install root holds an older token it accepts.
        var canonical = Path.Combine(_root, "app_data", "license.dat");
        await new DpapiLicenseStore(canonical + ".bak").SaveAsync(new LicenseState("refused", Now.AddDays(9)), default);
        await new DpapiLicenseStore(Path.Combine(_root, "license.dat")).SaveAsync(new LicenseState("older", Now.AddDays(-9)), default);
        // The manager tries the offered caches against the server, adopts "older" because it is
        // accepted, and saves the "fresh" token from that heartbeat into the canonical store.
        var source = new DpapiLicenseRecoverySource(canonical, LicenseCacheLocations.ForInstallation(_root));
        var accepting = new ScriptedClient((token, _) => token == "older"
            ? LicenseValidationResult.Success("fresh", Now.AddDays(30), TimeSpan.FromMinutes(5))
            : LicenseValidationResult.Invalid("expired"));

        await using (var manager = Manager(accepting, new DpapiLicenseStore(canonical), source))
        {
            await manager.StartAsync(default);
            Assert.True(manager.IsAuthorized);
            Assert.Equal("fresh", (await new DpapiLicenseStore(canonical).LoadAsync(default)).Token);
        }

        // With the canonical file gone and every token rejected, the reason becomes
        // license_recovery_ joined with the server's reason "expired".
        File.Delete(canonical);
        await using (var refused = Manager(new ScriptedClient((_, _) => LicenseValidationResult.Invalid("expired")), new MemoryStore(new()), source))
        {
            await refused.StartAsync(default);
            Assert.False(refused.IsAuthorized);
            Assert.Equal("license_recovery_expired", refused.State.LastReason);
            Assert.Equal("发现旧授权缓存，恢复校验暂未通过：软件授权已到期。", LicenseFailureMessages.Describe(refused.State));
        }

        // The server would accept "older", but the store throws on save, so recovery ends
        // unauthorised with license_recovery_failed: adoption needs a successful save.
        await using var unsaved = Manager(accepting, new MemoryStore(new()) { FailSave = true }, source);
        await unsaved.StartAsync(default);
        Assert.False(unsaved.IsAuthorized);
        Assert.Equal("license_recovery_failed", unsaved.State.LastReason);
    }

    [Fact]
    public async Task HeartbeatToleratesMaxConsecutiveNetworkFailuresAndObeysInvalidAtOnce()
    {
        // Per call: 1 ok, 2-3 fail (an HTTP error status, an empty reply), 4 ok (resets the count),
        // 5-7 fail, 8 ok, 9 disabled.
        var ok = LicenseValidationResult.Success("t", Now.AddDays(30), TimeSpan.FromMinutes(5));
        var observed = new List<(bool, string?)>();
        var tenCalls = new TaskCompletionSource();
        // manager is assigned only after the client exists, so the callback reads it through the
        // captured variable. The first heartbeat comes after StartAsync, by which point it is set.
        LicenseManager? manager = null;
        var client = new ScriptedClient((_, call) =>
        {
            observed.Add((manager!.IsAuthorized, manager.State.LastReason));
            // The tenth call releases the test, which then stops the manager so no further
            // heartbeats run.
            if (call == 10) tenCalls.TrySetResult();
            return call switch
            {
                1 or 4 or 8 => ok,
                2 => LicenseValidationResult.Invalid("http_error"),
                3 => LicenseValidationResult.Invalid("empty_response"),
                9 or 10 => LicenseValidationResult.Invalid("disabled"),
                _ => throw new HttpRequestException("offline"),
            };
        });
        // A 1 ms interval keeps ten heartbeats fast. With MaxConsecutiveFailures 2, calls 2–3 fail
        // twice and call 4 still sees authorised. Calls 5–7 fail three times, and call 8 sees it
        // revoked.
        var options = new LicenseManagerOptions(HeartbeatInterval: TimeSpan.FromMilliseconds(1), MaxConsecutiveFailures: 2);
        await using (manager = new LicenseManager(options, client, new MemoryStore(new("t", Now.AddDays(1))),
            new NoCandidates(), new DeviceFingerprintService(), new FakeClock(Now)))
        {
            await manager.StartAsync(default);
            // The ten-second cap makes a stalled heartbeat loop fail the test instead of hanging
            // it.
            await tenCalls.Task.WaitAsync(TimeSpan.FromSeconds(10));
            await manager.StopAsync();
        }

        // What each call saw: the state left by the call before it.
        Assert.Equal([false, true, true, true, true, true, true, false, true, false],
            observed.Take(10).Select(seen => seen.Item1));
        // Call 8 saw network_error even though call 7's failure was an exception. One "disabled"
        // reply (call 9) revoked at once, as call 10 saw.
        Assert.Equal(("network_error", "disabled"), (observed[7].Item2, observed[9].Item2));
    }

    [Fact]
    public async Task CacheFileLoadReasonsAndAtomicBackup()
    {
        var path = Path.Combine(_root, "cache", "license.dat");
        var store = new DpapiLicenseStore(path);
        // A missing file loads as a state carrying license_file_missing rather than throwing.
        Assert.Equal("license_file_missing", (await store.LoadAsync(default)).LastReason);

        var first = new LicenseState("one", Now, Now);
        await store.SaveAsync(first, default);
        // After the second save, .bak decodes to the first state and the folder holds just the two
        // files, with no temporaries left behind.
        await store.SaveAsync(first with { Token = "two" }, default);
        Assert.Equal("two", (await store.LoadAsync(default)).Token);
        Assert.Equal(first, await new DpapiLicenseStore(path + ".bak").LoadAsync(default));
        Assert.Equal(["license.dat", "license.dat.bak"], Directory.GetFiles(Path.GetDirectoryName(path)!).Select(Path.GetFileName).Order());

        var bytes = await File.ReadAllBytesAsync(path);
        // Flipping one bit of the last byte breaks the protected blob, which loads as
        // license_cache_decrypt_failed.
        bytes[^1] ^= 1;
        await File.WriteAllBytesAsync(path, bytes);
        Assert.Equal("license_cache_decrypt_failed", (await store.LoadAsync(default)).LastReason);

        // Data protected with this entropy and CurrentUser scope decrypts but is not JSON, giving
        // license_cache_invalid rather than decrypt_failed.
        await File.WriteAllBytesAsync(path, ProtectedData.Protect("not json"u8.ToArray(),
            "DouyinInteraction.LicenseCache.v1"u8.ToArray(), DataProtectionScope.CurrentUser));
        Assert.Equal("license_cache_invalid", (await store.LoadAsync(default)).LastReason);
    }

    private static LicenseManager Manager(ILicenseClient client, ILicenseStore store, ILicenseRecoverySource source, IClock? clock = null)
        => new(new LicenseManagerOptions(), client, store, source, new DeviceFingerprintService(), clock ?? new FakeClock(Now));

    /// <summary>
    /// UtcNow is settable so a test can move time forward, for example to a licence's expiry.
    /// </summary>
    private sealed class FakeClock(DateTimeOffset now) : IClock
    {
        public DateTimeOffset UtcNow { get; set; } = now;
    }

    /// <summary>
    /// Keeps the last saved state in memory. With FailSave it throws IOException before touching
    /// State, so a failed save keeps the old state.
    /// </summary>
    private sealed class MemoryStore(LicenseState state) : ILicenseStore
    {
        public LicenseState State { get; private set; } = state;
        public bool FailSave { get; init; }
        public Task<LicenseState> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(State);

        public Task SaveAsync(LicenseState state, CancellationToken cancellationToken)
        {
            if (FailSave) throw new IOException("disk full");
            State = state;
            return Task.CompletedTask;
        }
    }

    private sealed class NoCandidates : ILicenseRecoverySource
    {
        public Task<IReadOnlyList<LicenseRecoveryCandidate>> LoadCandidatesAsync(CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<LicenseRecoveryCandidate>>([]);
    }

    /// <summary>Answers each heartbeat from the token and the 1-based call number.</summary>
    private sealed class ScriptedClient(Func<string, int, LicenseValidationResult> heartbeat) : ILicenseClient
    {
        /// <summary>
        /// Incremented before each heartbeat callback. Activation and feedback throw
        /// NotSupportedException and are not counted.
        /// </summary>
        private int _calls;

        public Task<LicenseValidationResult> HeartbeatAsync(string token, string deviceFingerprint, string clientVersion,
            string sessionId, CancellationToken cancellationToken) => Task.FromResult(heartbeat(token, ++_calls));

        public Task<LicenseValidationResult> ActivateAsync(string activationCode, string deviceFingerprint,
            string clientVersion, string sessionId, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<bool> SubmitFeedbackAsync(string content, string phone, string clientVersion,
            string deviceFingerprint, string token, CancellationToken cancellationToken) => throw new NotSupportedException();
    }
}
