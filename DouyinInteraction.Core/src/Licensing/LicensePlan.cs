/*
 * Four subscription lengths: month, quarter, half year and year.
 */
namespace DouyinInteraction.Core.Licensing;

public enum LicensePlan
{
    Month,
    Quarter,
    HalfYear,
    Year
}
