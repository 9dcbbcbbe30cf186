/*
 * SQLite table of per-product changes within an import, linked to its batch by the indexed BatchId
 * string rather than by the batch's integer Id, and keeping the product's earlier name, price,
 * tax, unit, category and active values.
 */
using SQLite;

namespace CalneRel.Models.Database;

/// <summary>Operator-reviewed column changes, preserved for an undoable import.</summary>
[Table("ProductImportChanges")]
public class ProductImportChange
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    [Indexed]
    public string BatchId { get; set; } = "";

    public int ProductId { get; set; }
    public string Kind { get; set; } = "";
    public string? PreviousName { get; set; }
    public decimal PreviousPrice { get; set; }
    public string? PreviousTaxRateCode { get; set; }
    public decimal PreviousTaxRate { get; set; }
    public string? PreviousUnit { get; set; }
    public string? PreviousCategory { get; set; }
    public string? PreviousCategoryCode { get; set; }
    public bool PreviousIsActive { get; set; }
    public DateTime? PreviousModifiedDate { get; set; }
    /// <summary>
    /// Unlike PreviousModifiedDate, this value is not nullable, so every change row carries the
    /// modification time it applied.
    /// </summary>
    public DateTime AppliedModifiedDate { get; set; }
}
