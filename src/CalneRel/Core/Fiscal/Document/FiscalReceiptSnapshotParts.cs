namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// One transaction-item row as handed to fiscalization. Amounts are integers in cents; the gross unit price
/// is stored scaled (GrossUnitPriceE4 with its GrossUnitPriceScale). Nullable discount values record that the
/// row had no such value.
/// </summary>
public sealed record SnapshotItem(
    string Name,
    string Unit,
    decimal Quantity,
    long GrossUnitPriceE4,
    int GrossUnitPriceScale,
    long AmountCents,
    string TaxCode,
    decimal TaxRate,
    long? DiscountCents,
    decimal? DiscountPercent,
    int? SourceTransactionItemId = null);

/// <summary>One per-VAT-code net/VAT total, in cents.</summary>
public sealed record SnapshotVatGroup(string Code, decimal Percent, long NetCents, long VatCents);

/// <summary>A tendered amount, in cents.</summary>
public sealed record SnapshotPayment(string Method, long AmountCents);

/// <summary>The return block of a receipt: the returned items and the returned and remaining totals, in cents.</summary>
public sealed record SnapshotReturnSection(IReadOnlyList<SnapshotItem> ReturnedItems, long TotalReturnedCents, long TotalRemainingCents);
