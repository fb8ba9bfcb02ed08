/*
 * Fetches renewal plans, creates renewal orders and polls their status over HTTP, turning each
 * JSON reply into the licensing layer's result records. Every reply passes through ReadAsync,
 * which checks the status before deserialising. Order replies then pass through QrCodeUri, which
 * relies on the client's BaseAddress. Status replies hand their licence part, with the configured
 * public key, to HttpLicenseClient.ReadLicense.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DouyinInteraction.Core.Licensing;

/// <summary>
/// Talks to the renewal service under /api/v1/renewal with snake_case JSON. A non-success status
/// throws an HttpRequestException whose message the renewal window shows.
/// </summary>
public sealed class HttpRenewalClient : IRenewalClient
{
    /// <summary>
    /// Web defaults match property names case-insensitively when reading, while the
    /// JsonPropertyName attributes on the records fix the snake_case names on the wire.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly RenewalClientOptions _options;

    public HttpRenewalClient(HttpClient httpClient, RenewalClientOptions options)
    {
        _httpClient = httpClient;
        _options = options;
        _httpClient.BaseAddress ??= options.ServerBaseUri;
    }

    public async Task<IReadOnlyList<RenewalPlanOption>> GetPlansAsync(CancellationToken cancellationToken)
    {
        var response = await _httpClient.GetAsync("/api/v1/renewal/plans", cancellationToken).ConfigureAwait(false);
        return await ReadAsync<List<RenewalPlanOption>>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<RenewalOrderResult> CreateOrderAsync(
        string plan,
        string deviceFingerprint,
        string currentToken,
        string clientVersion,
        string sessionId,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(
            "/api/v1/renewal/orders",
            new OrderRequest(plan, deviceFingerprint, currentToken, clientVersion, sessionId),
            JsonOptions,
            cancellationToken).ConfigureAwait(false);
        var order = await ReadAsync<OrderResponse>(response, cancellationToken).ConfigureAwait(false);
        return new RenewalOrderResult(
            order.Id, order.OrderNo, order.Plan, order.AmountCents, order.Status, QrCodeUri(order));
    }

    /// <summary>
    /// The licence in the reply counts only when its signature verifies with options.PublicKeyPem,
    /// checked exactly as HttpLicenseClient checks its replies; an order without one carries an
    /// invalid result.
    /// </summary>
    public async Task<RenewalOrderStatusResult> GetOrderStatusAsync(
        string orderId,
        string deviceFingerprint,
        string sessionId,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(
            $"/api/v1/renewal/orders/{Uri.EscapeDataString(orderId)}/status",
            new StatusRequest(deviceFingerprint, sessionId),
            JsonOptions,
            cancellationToken).ConfigureAwait(false);
        var order = await ReadAsync<OrderResponse>(response, cancellationToken).ConfigureAwait(false);
        return new RenewalOrderStatusResult(
            order.Id, order.OrderNo, order.Plan, order.AmountCents, order.Status, QrCodeUri(order),
            HttpLicenseClient.ReadLicense(order.License, _options.PublicKeyPem));
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Checking the status first means an error page is never parsed as JSON. The exception
        // carries StatusCode, so callers can tell a 404 from a 500 without parsing the message.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"续费服务返回错误（HTTP {(int)response.StatusCode}）。", null, response.StatusCode);
        }

        // A body that is the JSON literal null deserialises to null and lands here. This exception
        // carries no status code. A body that does not fit T, such as a fractional amount_cents,
        // surfaces as a JsonException instead.
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new HttpRequestException("续费服务返回了空响应。");
    }

    /// <summary>
    /// A relative qr_code_url resolves against the server's base address.
    /// </summary>
    private Uri QrCodeUri(OrderResponse order) => new(_httpClient.BaseAddress!, order.QrCodeUrl);

    private sealed record OrderRequest(
        [property: JsonPropertyName("plan")] string Plan,
        [property: JsonPropertyName("device_fingerprint")] string DeviceFingerprint,
        [property: JsonPropertyName("current_token")] string CurrentToken,
        [property: JsonPropertyName("client_version")] string ClientVersion,
        [property: JsonPropertyName("session_id")] string SessionId);

    private sealed record StatusRequest(
        [property: JsonPropertyName("device_fingerprint")] string DeviceFingerprint,
        [property: JsonPropertyName("session_id")] string SessionId);

    /// <summary>
    /// Shared by the create and status replies. License is nullable so that a reply without a
    /// licence object still deserialises.
    /// </summary>
    private sealed record OrderResponse(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("order_no")] string OrderNo,
        [property: JsonPropertyName("plan")] string Plan,
        [property: JsonPropertyName("amount_cents")] int AmountCents,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("qr_code_url")] string QrCodeUrl,
        [property: JsonPropertyName("license")] HttpLicenseClient.LicenseResponse? License);
}
