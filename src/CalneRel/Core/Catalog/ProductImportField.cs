namespace CalneRel.Core.Catalog;

/// <summary>A catalog field an import column can map to (<see cref="ProductImportMap.GuessField"/>).</summary>
public enum ProductImportField
{
    None,
    Code,
    Name,
    Price,
    Unit,
    TaxCode,
    TaxRate,
    Category,
    GoodsCategory,
}
