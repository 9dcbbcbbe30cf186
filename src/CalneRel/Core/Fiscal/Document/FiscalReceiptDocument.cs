/*
 * Holds one printable coupon as an init-only record whose texts, images and amounts the builder
 * has already resolved from a frozen snapshot. Every object initializer must set the required
 * members; the nullable ones may be left unset.
 */
namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// A printable coupon built by <see cref="FiscalReceiptDocumentBuilder"/> from a frozen snapshot;
/// every text is already resolved, so the layout reads nothing else.
/// </summary>
public sealed record FiscalReceiptDocument
{
    /// <summary>
    /// Original, Refund and Correction share their values with Sale, Return and Cancellation, so
    /// comparing Kind against either name gives the same result.
    /// </summary>
    public required FiscalDocumentKind Kind { get; init; }
    public required string TitleKey { get; init; }
    public byte[]? BusinessLogoPng { get; init; }
    public byte[]? FiscalEmblemPng { get; init; }
    public required ReceiptParty Party { get; init; }
    public required string OperatorName { get; init; }
    public OriginalCouponReference? Original { get; init; }
    public CorrectionReason? Reason { get; init; }

    public required IReadOnlyList<ReceiptItemLine> Items { get; init; }
    public ReceiptMoney? Subtotal { get; init; }
    public ReceiptMoney? TotalVat { get; init; }
    public ReceiptDiscountLine? TotalDiscount { get; init; }
    public required ReceiptMoney GrandTotal { get; init; }
    public required IReadOnlyList<ReceiptPaymentLine> Payments { get; init; }
    public ReceiptMoney? Change { get; init; }
    public required IReadOnlyList<ReceiptVatLine> VatLines { get; init; }
    public required ReceiptMoney TotalWithoutVat { get; init; }
    public ReturnSection? Return { get; init; }
    /// <summary>
    /// Set apart from Items; nothing here ties ItemCount to Items.Count.
    /// </summary>
    public required int ItemCount { get; init; }

    public string? CouponNumber { get; init; }
    public required string IssuedAtText { get; init; }
    public required TelradorIdentifier TelradorId { get; init; }
    public required string Nuikf { get; init; }
    public string? DailyCouponNumberText { get; init; }
    public required FrozenQr Qr { get; init; }

    public bool IsReprintCopy { get; init; }
    public bool IsTestEnvironment { get; init; }
    public bool IsOfflineCoupon { get; init; }
    /// <summary>
    /// Defaults to an empty list when an initializer leaves it unset, unlike the required lists,
    /// which every initializer must supply.
    /// </summary>
    public IReadOnlyList<string> FreeTextLines { get; init; } = [];
    /// <summary>
    /// Both are plain required ints with no range check here, so whatever the builder supplies is
    /// kept as is.
    /// </summary>
    public required int PaperMm { get; init; }
    public required int CharsPerLine { get; init; }
}
