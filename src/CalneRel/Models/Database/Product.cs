using CalneRel.Core;
using SQLite;

namespace CalneRel.Models.Database;

[Table("Products")]
public class Product
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    
    public string? ProductCode { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    
    /// <summary>
    /// Unit price excluding VAT (base price for calculations)
    /// </summary>
    public decimal Price { get; set; }

    /// <summary>
    /// Empty until a tax rate code is assigned; TaxRate holds the numeric percentage separately.
    /// </summary>
    public string TaxRateCode { get; set; } = "";
    public string Unit { get; set; } = "pcs";
    /// <summary>
    /// New products are active by default; inactive ones stay stored rather than deleted.
    /// </summary>
    public bool IsActive { get; set; } = true;
    
    /// <summary>
    /// VAT rate percentage (e.g., 18.00 for 18%)
    /// </summary>
    public decimal TaxRate { get; set; }
    
    /// <summary>
    /// Gross unit price (including VAT) - calculated dynamically
    /// </summary>
    public decimal PriceWithVat => FiscalMath.NetToGrossUnitPrice(Price, TaxRate);
    
    /// <summary>
    /// Category holds the display name and CategoryCode the code; both may be null.
    /// </summary>
    public string? Category { get; set; }
    public string? CategoryCode { get; set; }
    
    /// <summary>
    /// True if product was automatically created from fiscal/import flows
    /// </summary>
    public bool IsAutoCreated { get; set; }
    
    /// <summary>
    /// Not defaulted here, so the caller must set it before insert.
    /// </summary>
    public DateTime CreatedDate { get; set; }
    /// <summary>
    /// Null until the first edit.
    /// </summary>
    public DateTime? ModifiedDate { get; set; }
}
