/*
 * An init-only record holding what is needed to reproduce a fiscal receipt: header identifiers,
 * items, VAT groups, payments, totals in cents, optional correction and return details, the QR
 * payload with its hash, and print layout. Required members must be set in the object initializer;
 * the rest default to null, empty strings or an empty list.
 */
using System.Collections.Immutable;

namespace CalneRel.Core.Fiscal.Document;

public sealed record FiscalReceiptSnapshot
{
	public const int CurrentVersion = 1;

	/// <summary>
	/// Version has no default, so callers must set it themselves; CurrentVersion is not applied
	/// automatically.
	/// </summary>
	public required int Version { get; init; }
	public required int DocumentKind { get; init; }
	public required string CouponNumber { get; init; }
	public required int DailyCouponNumber { get; init; }
	public required string IssuedAtUtcTicks { get; init; }
	/// <summary>
	/// Nullable, so null is a third state distinct from false.
	/// </summary>
	public bool? IssuedAtIsTrueUtc { get; init; }

	public required string Nuikf { get; init; }
	public required string TaxpayerName { get; init; }
	public required string UnitName { get; init; }
	public string UnitNumber { get; init; } = "";
	public required string UnitAddress { get; init; }
	public required string City { get; init; }
	public required string Phone { get; init; }
	public required string Nui { get; init; }
	public required string VatNumber { get; init; }
	public required string OperatorName { get; init; }
	/// <summary>
	/// The type allows null, but an unset value reads as an empty string.
	/// </summary>
	public string? TelradorIdentifier { get; init; } = "";

	public required bool IsTestEnvironment { get; init; }
	public required bool IsOfflineCoupon { get; init; }

	public required IReadOnlyList<SnapshotItem> Items { get; init; }
	public required IReadOnlyList<SnapshotVatGroup> VatGroups { get; init; }
	public required IReadOnlyList<SnapshotPayment> Payments { get; init; }

	/// <summary>
	/// Money amounts are whole cents in long, while the discount percent alone is decimal.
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
	public string? OriginalIssuedAtUtcTicks { get; init; }
	public bool? OriginalIssuedAtIsTrueUtc { get; init; }
	public string? CorrectionReasonText { get; init; }
	public SnapshotReturnSection? Return { get; init; }

	public required string QrPayload { get; init; }
	public required string QrPayloadSha256 { get; init; }
	public string? BusinessLogoSha256 { get; init; }

	/// <summary>
	/// Starts as an empty collection, so it is non-null unless a caller explicitly assigns null.
	/// </summary>
	public IReadOnlyList<string> FreeTextLines { get; init; } = [];
	public required int PaperMm { get; init; }
	public required int CharsPerLine { get; init; }
}
