/*
 * Immutable input carrying everything used to build a fiscal receipt snapshot: coupon identity,
 * party and operator, lines, VAT groups, payments and cent totals, optional discount, correction
 * and return data, the QR payload and paper layout. Members marked required must be set in the
 * object initializer, while the rest may be left at their defaults.
 */
namespace CalneRel.Core.Fiscal.Document;

public sealed record ReceiptSnapshotInput
{
    public required int DocumentKind { get; init; }
    public required string CouponNumber { get; init; }
    public required int DailyCouponNumber { get; init; }
    public required long IssuedAtUtcTicks { get; init; }
    /// <summary>
    /// Defaults to true, so inputs that omit it treat the issue ticks as genuine UTC.
    /// </summary>
    public bool IssuedAtIsTrueUtc { get; init; } = true;
    public required string Nuikf { get; init; }
    public required ReceiptParty Party { get; init; }
    public required string OperatorName { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null, so null appears only when a caller sets it
    /// explicitly.
    /// </summary>
    public string? TelradorIdentifier { get; init; } = "";
    public required bool IsTestEnvironment { get; init; }
    public required bool IsOfflineCoupon { get; init; }

    public required IReadOnlyList<ReceiptLineInput> Lines { get; init; }
    public required IReadOnlyList<SnapshotVatGroup> VatGroups { get; init; }
    public required IReadOnlyList<SnapshotPayment> Payments { get; init; }
    /// <summary>
    /// Amounts are whole cents held in long, so 12.50 is stored as 1250.
    /// </summary>
    public required long GrandTotalCents { get; init; }
    public required long TotalWithoutVatCents { get; init; }
    public long? SubtotalCents { get; init; }

    public long? TotalDiscountCents { get; init; }
    public decimal? TotalDiscountPercent { get; init; }
    public long? CashTenderedCents { get; init; }
    public long? ChangeReturnedCents { get; init; }

    public string? OriginalCouponNumber { get; init; }
    public int? OriginalDailyCouponNumber { get; init; }
    public long? OriginalIssuedAtUtcTicks { get; init; }
    /// <summary>
    /// Shih <see cref="IssuedAtIsTrueUtc"/> (semantikë e vetme).
    /// </summary>
    public bool? OriginalIssuedAtIsTrueUtc { get; init; }
    public string? CorrectionReasonText { get; init; }

    public IReadOnlyList<ReceiptLineInput>? ReturnedLines { get; init; }
    public long? ReturnTotalReturnedCents { get; init; }
    public long? ReturnTotalRemainingCents { get; init; }

    public required string QrPayload { get; init; }
    public string? BusinessLogoSha256 { get; init; }

    /// <summary>
    /// Defaults to an empty collection rather than null when left unset.
    /// </summary>
    public IReadOnlyList<string> FreeTextLines { get; init; } = [];

    public required int PaperMm { get; init; }
    public required int CharsPerLine { get; init; }
}
