/*
 * Describes an earlier coupon by number, optional daily number and issue ticks; the display texts
 * are set separately through init.
 */
namespace CalneRel.Core.Fiscal.Document;

public sealed record OriginalCouponReference(
    string CouponNumber,
    int? DailyCouponNumber,
    string IssuedAtUtcTicks)
{
    public string DailyNumberText { get; init; } = string.Empty;
    public string IssuedAtText { get; init; } = string.Empty;
    /// <summary>
    /// Printable only when both display texts hold non-whitespace; the constructor values are not
    /// checked.
    /// </summary>
    public bool IsPrintable => !string.IsNullOrWhiteSpace(DailyNumberText)
        && !string.IsNullOrWhiteSpace(IssuedAtText);
}
