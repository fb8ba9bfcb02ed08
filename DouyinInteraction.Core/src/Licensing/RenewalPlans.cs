using System.Globalization;

namespace DouyinInteraction.Core.Licensing;

/// <summary>
/// The plans the renewal window offers when the service lists none or cannot be reached: one per
/// LicensePlan, named after it.
/// </summary>
public static class RenewalPlanDefaults
{
    public static IReadOnlyList<RenewalPlanOption> RetailPlans { get; } =
    [
        new(nameof(LicensePlan.Month), "月卡", 30, 9900, 99),
        new(nameof(LicensePlan.Quarter), "季卡", 90, 26900, 269),
        new(nameof(LicensePlan.HalfYear), "半年卡", 180, 49900, 499),
        new(nameof(LicensePlan.Year), "年卡", 365, 89900, 899),
    ];
}

/// <summary>
/// Texts for one plan row of the renewal window.
/// </summary>
public static class RenewalPlanDisplay
{
    /// <summary>
    /// The label with the length in days, e.g. "季卡（90 天）".
    /// </summary>
    public static string Label(RenewalPlanOption plan) => $"{plan.Label}（{plan.Days} 天）";

    /// <summary>
    /// The price from AmountCents in yuan with at most two decimals: 9900 shows as ￥99, 1990 as
    /// ￥19.9.
    /// </summary>
    public static string PriceText(RenewalPlanOption plan)
        => "￥" + (plan.AmountCents / 100m).ToString("0.##", CultureInfo.InvariantCulture);
}
