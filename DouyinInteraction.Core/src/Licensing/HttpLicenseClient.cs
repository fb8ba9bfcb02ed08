/*
 * Talks to a licence server over HTTP: activation and heartbeat each POST a JSON request, and the
 * reply goes through ReadValidationAsync and ReadLicense to become a LicenseValidationResult. A
 * reply is accepted only if its RSA-PSS signature verifies against the configured PEM key over a
 * canonical JSON form of the licence fields. Feedback is a separate POST whose reply body is never
 * read. One static JsonSerializerOptions is shared by request bodies, reply parsing and the
 * canonical form.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http.Json;

namespace DouyinInteraction.Core.Licensing;

public sealed class HttpLicenseClient : ILicenseClient
{
    /// <summary>
    /// Web defaults use camelCase names, but every record below pins snake_case names with
    /// JsonPropertyName. Changing these options can change the canonical bytes and break signature
    /// checks.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly LicenseClientOptions _options;

    public HttpLicenseClient(HttpClient httpClient, LicenseClientOptions options)
    {
        _httpClient = httpClient;
        _options = options;
        // A base address already set on the injected client wins over ServerBaseUri. The leading
        // slash in the request paths replaces any path segment on that base.
        if (_httpClient.BaseAddress is null)
        {
            _httpClient.BaseAddress = options.ServerBaseUri;
        }
    }

    public async Task<LicenseValidationResult> ActivateAsync(
        string activationCode,
        string deviceFingerprint,
        string clientVersion,
        string sessionId,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(
            "/api/v1/activate",
            new ActivateRequest(activationCode, deviceFingerprint, clientVersion, sessionId),
            JsonOptions,
            cancellationToken).ConfigureAwait(false);
        return await ReadValidationAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<LicenseValidationResult> HeartbeatAsync(
        string token,
        string deviceFingerprint,
        string clientVersion,
        string sessionId,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(
            "/api/v1/heartbeat",
            new HeartbeatRequest(token, deviceFingerprint, clientVersion, sessionId),
            JsonOptions,
            cancellationToken).ConfigureAwait(false);
        return await ReadValidationAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> SubmitFeedbackAsync(
        string content,
        string phone,
        string clientVersion,
        string deviceFingerprint,
        string? token,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(
            "/api/v1/feedback",
            new FeedbackRequest(content, phone, clientVersion, deviceFingerprint, token),
            JsonOptions,
            cancellationToken).ConfigureAwait(false);
        // Only the status code counts; the reply body is never read. A null token is still sent,
        // as a JSON null.
        return response.IsSuccessStatusCode;
    }

    private async Task<LicenseValidationResult> ReadValidationAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // A non-success status returns "http_error" without reading the body. Malformed JSON on a
        // success status throws from ReadFromJsonAsync up to the caller.
        if (!response.IsSuccessStatusCode)
        {
            return LicenseValidationResult.Invalid("http_error");
        }

        var payload = await response.Content.ReadFromJsonAsync<LicenseResponse>(JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        return ReadLicense(payload, _options.PublicKeyPem);
    }

    /// <summary>
    /// Turns a licence reply into a result, checking its signature against publicKeyPem first.
    /// HttpRenewalClient reads the licence inside a paid order status through this same check.
    /// </summary>
    internal static LicenseValidationResult ReadLicense(LicenseResponse? payload, string? publicKeyPem)
    {
        if (payload == null)
        {
            return LicenseValidationResult.Invalid("empty_response");
        }

        // The signature is checked before Valid, so a rejection must also be signed for its reason
        // to get through. An unsigned rejection reads as "signature_invalid".
        if (!VerifySignature(payload, publicKeyPem))
        {
            return LicenseValidationResult.Invalid("signature_invalid");
        }

        if (!payload.Valid)
        {
            return LicenseValidationResult.Invalid(payload.Reason);
        }

        if (!DateTimeOffset.TryParse(payload.ExpiresAt, out var expiresAt))
        {
            return LicenseValidationResult.Invalid("expires_at_invalid");
        }

        // The interval is clamped to at least one minute: 0 or 30 become 60 seconds, and 300 stays
        // 300.
        var heartbeat = TimeSpan.FromSeconds(Math.Max(60, payload.HeartbeatIntervalSeconds));
        return LicenseValidationResult.Success(payload.Token!, expiresAt, heartbeat);
    }

    private static bool VerifySignature(LicenseResponse payload, string? publicKeyPem)
    {
        // A missing key or a missing signature fails verification, so no reply is accepted without
        // a configured key.
        if (string.IsNullOrWhiteSpace(publicKeyPem) || string.IsNullOrWhiteSpace(payload.Signature))
        {
            return false;
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            var canonical = Canonicalize(payload);
            var signature = Convert.FromBase64String(payload.Signature);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(canonical), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch
        {
            return false;
        }
    }

    private static string Canonicalize(LicenseResponse payload)
    {
        // SortedDictionary orders keys ordinally, so the output is always expires_at,
        // heartbeat_interval_seconds, reason, token, valid. Signature is left out because it signs
        // the rest. The Web options do not rename dictionary keys. The signer must produce these
        // exact bytes, for example
        // {"expires_at":"…","heartbeat_interval_seconds":300,"reason":null,"token":"t","valid":true}.
        // A renamed or added field breaks every signature.
        var map = new SortedDictionary<string, object?>
        {
            ["expires_at"] = payload.ExpiresAt,
            ["heartbeat_interval_seconds"] = payload.HeartbeatIntervalSeconds,
            ["reason"] = payload.Reason,
            ["token"] = payload.Token,
            ["valid"] = payload.Valid
        };
        return JsonSerializer.Serialize(map, JsonOptions);
    }

    private sealed record ActivateRequest(
        [property: JsonPropertyName("activation_code")] string ActivationCode,
        [property: JsonPropertyName("device_fingerprint")] string DeviceFingerprint,
        [property: JsonPropertyName("client_version")] string ClientVersion,
        [property: JsonPropertyName("session_id")] string SessionId);

    private sealed record HeartbeatRequest(
        [property: JsonPropertyName("token")] string Token,
        [property: JsonPropertyName("device_fingerprint")] string DeviceFingerprint,
        [property: JsonPropertyName("client_version")] string ClientVersion,
        [property: JsonPropertyName("session_id")] string SessionId);

    private sealed record FeedbackRequest(
        [property: JsonPropertyName("content")] string Content,
        [property: JsonPropertyName("phone")] string Phone,
        [property: JsonPropertyName("client_version")] string ClientVersion,
        [property: JsonPropertyName("device_fingerprint")] string DeviceFingerprint,
        [property: JsonPropertyName("token")] string? Token);

    /// <summary>
    /// Internal, not private, so code elsewhere in the assembly can pass it to ReadLicense. Its
    /// wire names must match the keys in Canonicalize.
    /// </summary>
    internal sealed record LicenseResponse(
        [property: JsonPropertyName("valid")] bool Valid,
        [property: JsonPropertyName("token")] string? Token,
        [property: JsonPropertyName("expires_at")] string? ExpiresAt,
        [property: JsonPropertyName("heartbeat_interval_seconds")] int HeartbeatIntervalSeconds,
        [property: JsonPropertyName("reason")] string? Reason,
        [property: JsonPropertyName("signature")] string? Signature);
}
