/*
 * Immutable records describe renewal plans, a created renewal order with its payment QR code, and
 * that order's status together with a license validation result.
 */
using System;
using System.Text.Json.Serialization;
namespace DouyinInteraction.Core.Licensing;
/// <summary>
/// Only this record maps its properties to snake_case JSON names; each price appears both as
/// integer cents and as a yuan double.
/// </summary>
public sealed record RenewalPlanOption(
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("days")] int Days,
    [property: JsonPropertyName("amount_cents")] int AmountCents,
    [property: JsonPropertyName("amount_yuan")] double AmountYuan);
public sealed record RenewalOrderResult(
    string Id,
    string OrderNo,
    string Plan,
    int AmountCents,
    string Status,
    Uri QrCodeUri);
/// <summary>
/// Carries the same order fields plus the License validation result.
/// </summary>
public sealed record RenewalOrderStatusResult(
    string Id,
    string OrderNo,
    string Plan,
    int AmountCents,
    string Status,
    Uri QrCodeUri,
    LicenseValidationResult License);
