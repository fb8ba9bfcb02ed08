// Stands in for the licence server (/api/v1/activate, /heartbeat, /feedback) and the renewal
// billing server (/api/v1/renewal/...) that HttpLicenseClient and HttpRenewalClient talk to. It
// listens on 127.0.0.1 only.
// Licence: it holds no signing key, so every activation and heartbeat is refused with valid=false
// and no signature; the client therefore reports signature_invalid and stays unauthorised.
// Billing: it lists plans and creates orders that stay "unpaid". Only MarkPaid, a method a test
// calls on this in-process object with an RSA key the test made, can pay an order; no HTTP route
// can.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QRCoder;

namespace DouyinInteraction.Stubs;

public sealed class LicenseServerStandIn : IAsyncDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly Plan[] Plans =
    [
        new("Month", "月卡", 30, 9900, 99),
        new("Quarter", "季卡", 90, 26900, 269),
        new("HalfYear", "半年卡", 180, 49900, 499),
        new("Year", "年卡", 365, 89900, 899),
    ];

    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, Order> _orders = new();
    private int _orderCount;

    private LicenseServerStandIn(WebApplication app) => _app = app;

    /// <summary>The root address actually bound, with the real port when 0 was asked for.</summary>
    public Uri BaseUri { get; private set; } = null!;

    public static async Task<LicenseServerStandIn> StartAsync(int port, bool logRequests = false)
    {
        var builder = WebApplication.CreateSlimBuilder();
        if (!logRequests) builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add($"http://127.0.0.1:{port}");
        var server = new LicenseServerStandIn(app);
        server.MapRoutes();
        await app.StartAsync().ConfigureAwait(false);
        server.BaseUri = new Uri(app.Urls.First());
        return server;
    }

    /// <summary>
    /// Marks an order paid and attaches a licence for its plan's days, signed with the caller's key
    /// over the canonical JSON the client checks. Test use only: the key must never be shipped.
    /// </summary>
    public void MarkPaid(string orderId, RSA signingKey)
    {
        var order = _orders[orderId];
        var expiresAt = DateTimeOffset.UtcNow.AddDays(order.Plan.Days).ToString("O", CultureInfo.InvariantCulture);
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var canonical = JsonSerializer.Serialize(new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["expires_at"] = expiresAt,
            ["heartbeat_interval_seconds"] = 300,
            ["reason"] = null,
            ["token"] = token,
            ["valid"] = true
        }, JsonOptions);
        var signature = signingKey.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        _orders[orderId] = order with
        {
            Status = "paid",
            License = new LicenseReply(true, token, expiresAt, 300, null, Convert.ToBase64String(signature))
        };
    }

    /// <summary>Completes once the host is asked to stop (Ctrl+C or SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }

    private void MapRoutes()
    {
        _app.MapPost("/api/v1/activate", (ActivateRequest request) =>
            string.IsNullOrWhiteSpace(request.ActivationCode) || string.IsNullOrWhiteSpace(request.DeviceFingerprint)
                ? Results.BadRequest()
                : Results.Json(Refusal("activation_code_invalid"), JsonOptions));
        _app.MapPost("/api/v1/heartbeat", (HeartbeatRequest request) =>
            string.IsNullOrWhiteSpace(request.Token) || string.IsNullOrWhiteSpace(request.DeviceFingerprint)
                ? Results.BadRequest()
                : Results.Json(Refusal("token_not_found"), JsonOptions));
        _app.MapPost("/api/v1/feedback", (FeedbackRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Content)) return Results.BadRequest();
            _app.Logger.LogInformation("Feedback from {Phone}: {Content}", request.Phone, request.Content);
            return Results.Ok();
        });

        _app.MapGet("/api/v1/renewal/plans", () => Results.Json(Plans, JsonOptions));
        _app.MapPost("/api/v1/renewal/orders", (OrderRequest request) =>
        {
            var plan = Plans.FirstOrDefault(plan => plan.Name == request.Plan);
            if (plan is null || string.IsNullOrWhiteSpace(request.DeviceFingerprint)) return Results.BadRequest();
            var number = Interlocked.Increment(ref _orderCount);
            var order = new Order(Guid.NewGuid().ToString("N"),
                $"SI{DateTime.UtcNow:yyyyMMddHHmmss}{number:D4}", plan, request.DeviceFingerprint, "unpaid", null);
            _orders[order.Id] = order;
            return Results.Json(Reply(order), JsonOptions);
        });
        // Only the device that created an order may see it.
        _app.MapPost("/api/v1/renewal/orders/{id}/status", (string id, StatusRequest request) =>
            _orders.TryGetValue(id, out var order) && order.DeviceFingerprint == request.DeviceFingerprint
                ? Results.Json(Reply(order), JsonOptions)
                : Results.NotFound());
        // The code encodes the order number under a scheme no payment app accepts.
        _app.MapGet("/api/v1/renewal/orders/{id}/qr.png", (string id) =>
            _orders.TryGetValue(id, out var order)
                ? Results.Bytes(PngByteQRCodeHelper.GetQRCode($"stand-in-unpayable:{order.OrderNo}",
                    QRCodeGenerator.ECCLevel.M, 8), "image/png")
                : Results.NotFound());
    }

    private static LicenseReply Refusal(string reason) => new(false, null, null, 0, reason, null);

    private static OrderReply Reply(Order order) => new(order.Id, order.OrderNo, order.Plan.Name,
        order.Plan.AmountCents, order.Status, $"/api/v1/renewal/orders/{order.Id}/qr.png", order.License);

    private sealed record Order(string Id, string OrderNo, Plan Plan, string DeviceFingerprint, string Status, LicenseReply? License);

    private sealed record Plan(
        [property: JsonPropertyName("plan")] string Name,
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("days")] int Days,
        [property: JsonPropertyName("amount_cents")] int AmountCents,
        [property: JsonPropertyName("amount_yuan")] double AmountYuan);

    private sealed record LicenseReply(
        [property: JsonPropertyName("valid")] bool Valid,
        [property: JsonPropertyName("token")] string? Token,
        [property: JsonPropertyName("expires_at")] string? ExpiresAt,
        [property: JsonPropertyName("heartbeat_interval_seconds")] int HeartbeatIntervalSeconds,
        [property: JsonPropertyName("reason")] string? Reason,
        [property: JsonPropertyName("signature")] string? Signature);

    private sealed record OrderReply(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("order_no")] string OrderNo,
        [property: JsonPropertyName("plan")] string Plan,
        [property: JsonPropertyName("amount_cents")] int AmountCents,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("qr_code_url")] string QrCodeUrl,
        [property: JsonPropertyName("license")] LicenseReply? License);

    private sealed record ActivateRequest(
        [property: JsonPropertyName("activation_code")] string? ActivationCode,
        [property: JsonPropertyName("device_fingerprint")] string? DeviceFingerprint);

    private sealed record HeartbeatRequest(
        [property: JsonPropertyName("token")] string? Token,
        [property: JsonPropertyName("device_fingerprint")] string? DeviceFingerprint);

    private sealed record FeedbackRequest(
        [property: JsonPropertyName("content")] string? Content,
        [property: JsonPropertyName("phone")] string? Phone);

    private sealed record OrderRequest(
        [property: JsonPropertyName("plan")] string? Plan,
        [property: JsonPropertyName("device_fingerprint")] string? DeviceFingerprint);

    private sealed record StatusRequest(
        [property: JsonPropertyName("device_fingerprint")] string? DeviceFingerprint);
}
