namespace CalneRel.Core.Connector;

/// <summary>
/// Desktop POS sale command envelope.
/// </summary>
public sealed record SaleCommandV1
{
    public string SchemaVersion { get; init; }

    public string MessageId { get; init; }

    public string Operation { get; init; }

    public string Currency { get; init; }

    public CommandSource Source { get; init; }

    public CommandOperator Operator { get; init; }

    /// <summary>
    /// Optional POS-selected buyer.
    /// </summary>
    public SaleCustomerV1? Customer { get; init; }

    public string CreatedAt { get; init; }

    /// <summary>
    /// Sale lines sent by the POS.
    /// </summary>
    public IReadOnlyList<SaleLineV1> Lines { get; init; }

    public IReadOnlyList<SalePaymentV1> Payments { get; init; }

    /// <summary>Convenience operator total. Present only on POS sale commands.</summary>
    public string TotalGross { get; init; }

    public string ResultMode { get; init; }

    /// <summary>
    /// Catalog policy of the sale.
    /// </summary>
    public string CatalogPolicy { get; init; }
}
