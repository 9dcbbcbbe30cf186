using System;

namespace CalneRel.Core.Catalog;

/// <summary>
/// One row of the account's existing product list, for the import preview's
/// compare. Mirrors the caller's own read-model row shape, not the DB entity —
/// no Maui types.
/// </summary>
public sealed class ProductImportCatalogItem
{
    /// <summary>
    /// Its Code and the previous-value fields fill a validated row's ExistingProductId and
    /// Previous* values.
    /// </summary>
    public required int Id { get; init; }
    public required string Code { get; init; }
    public required string Name { get; init; }
    public required decimal Price { get; init; }
    public required string TaxRateCode { get; init; }
    public required decimal TaxRate { get; init; }
    public required string Unit { get; init; }
    /// <summary>Null if unknown/never set.</summary>
    public DateTime? ModifiedDate { get; init; }
    /// <summary>Free-text category name.</summary>
    public string Category { get; init; } = "";
    /// <summary>Category code.</summary>
    public string CategoryCode { get; init; } = "";
}
