/*
 * Immutable records carrying receipt content (item lines with an optional discount, payments, VAT
 * rates and money), mostly as preformatted text beside any numeric value.
 */
namespace CalneRel.Core.Fiscal.Document;

public sealed record CorrectionReason(string LabelKey, string Text);

public sealed record ReceiptItemLine(
    string Name,
    string QuantityAndPriceText,
    string AmountText,
    string TaxCode,
    ReceiptDiscountLine? Discount);

public sealed record ReceiptDiscountLine(
    string LabelKey,
    decimal? Percent,
    string AmountText);

/// <summary>
/// Pairs a numeric value with its formatted text; nothing here keeps the two in step.
/// </summary>
public sealed record ReceiptMoney(decimal Value, string Text);

public sealed record ReceiptPaymentLine(string MethodKey, string AmountText);

public sealed record ReceiptVatLine(string Code, decimal Percent, string AmountText);
