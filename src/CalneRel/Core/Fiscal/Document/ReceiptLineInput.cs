/*
 * Holds the data for one receipt line: item, quantity, cent amounts, tax and an optional discount.
 */
namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// Record equality compares every field; SourceTransactionItemId is null unless a caller passes it.
/// </summary>
public sealed record ReceiptLineInput(
    string  Name,
    string  Unit,
    decimal Quantity,
    decimal? GrossUnitPriceFromCart,
    long    AmountCents,
    string  TaxCode,
    decimal TaxRate,
    long?   DiscountCents,
    decimal? DiscountPercent,
    int?    SourceTransactionItemId = null);
