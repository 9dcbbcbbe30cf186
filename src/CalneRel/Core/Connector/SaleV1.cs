namespace CalneRel.Core.Connector;

// Wszystkie pola są string, nie decimal — JSON wire-friendly, lokalna kultura nadawcy
// nie wpływa na format.
// Wartości mogą być null.

public sealed record SaleLineV1
{
    public string LineId { get; init; }
    public string ExternalId { get; init; }
    public string Code { get; init; }
    public string Name { get; init; }
    /// <summary>
    /// Amounts and quantities stay as text so the sender's culture never changes decimal
    /// separators; parse them with invariant culture.
    /// </summary>
    public string UnitPriceGross { get; init; }
    public string Quantity { get; init; }
    public string TaxCode { get; init; }
    public string Unit { get; init; }
    public string Category { get; init; }
    public string DiscountGross { get; init; }
    public string LineTotalGross { get; init; }
}

/// <summary>
/// Amount is text like the line amounts, and may be null.
/// </summary>
public sealed record SalePaymentV1
{
    public string Method { get; init; }
    public string Amount { get; init; }
}

/// <summary>
/// Optional buyer details; either value may be null.
/// </summary>
public sealed record SaleCustomerV1
{
    public string Name { get; init; }
    public string TaxId { get; init; }
}
