namespace CalneRel.Services.Sales;

/// <summary>
/// Immutable outcome of a cart recalculation: discount, gross-based total, and fiscal tax/net
/// bases. TotalAmount stays gross and TaxAmount+SubTotal stay the net basis.
/// </summary>
public readonly record struct PosCartResult(
    decimal DiscountAmount,
    decimal TotalAmount,
    decimal TaxAmount,
    decimal SubTotal,
    bool PerItemMode);
