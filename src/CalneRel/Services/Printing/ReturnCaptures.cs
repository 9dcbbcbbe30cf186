/*
 * Immutable records describing a return: the original coupon's identity and each returned slice of
 * a sold line.
 */
namespace CalneRel.Services.Printing;

public sealed record OriginalCouponCapture(
    string? CouponNumber,
    int? DailyCouponNumber,
    long? IssuedAtUtcTicks);
/// <summary>
/// On a correction, the unit price is |AmountCents|/100 divided by Quantity, so 300 cents over
/// quantity 3 prints 1.0000; zero quantity prints the whole amount.
/// </summary>
public sealed record ReturnedLineCapture(
    int SourceTransactionItemId,
    decimal Quantity,
    long AmountCents,
    long? DiscountCents = null,
    decimal? DiscountPercent = null);
