/*
 * SQLite table of transaction line items, indexed by their parent TransactionId, holding product,
 * quantity, price, discount, tax and returned-quantity values, plus ignored computed gross values
 * for display.
 */
using CalneRel.Core;
using SQLite;

namespace CalneRel.Models.Database;

[Table("TransactionItems")]
public class TransactionItem
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    [Indexed]
    public int TransactionId { get; set; }
    public int ProductId { get; set; }

    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal UnitPriceGross { get; set; }
    public decimal DiscountGross { get; set; }
    public decimal? LineDiscountPercent { get; set; }
    public decimal LineTotalGross { get; set; }
    public string Unit { get; set; }
    public decimal TaxRate { get; set; }
    public string CategoryCode { get; set; }
    public decimal TaxAmount { get; set; }
    /// <summary>
    /// TotalAmount plus TaxAmount gives the gross used by the display properties: with TotalAmount
    /// 20.00, TaxAmount 3.60 and Quantity 2, DisplayLineGross is 23.60 and DisplayUnitGross is
    /// 11.80; a quantity of zero or less returns the whole line gross as the unit value.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public decimal ReturnedQuantity { get; set; }
    public DateTime CreatedDate { get; set; }

    /// <summary>Gross line total — canonical for POS/totals UI.</summary>
    [Ignore]
    public decimal DisplayLineGross => TotalAmount + TaxAmount;

    /// <summary>Gross unit price — canonical for POS/totals UI.</summary>
    [Ignore]
    public decimal DisplayUnitGross => Quantity > 0m
        ? (TotalAmount + TaxAmount) / Quantity
        : TotalAmount + TaxAmount;

    /// <summary>
    /// The source line id, external product id and tax rate code default to empty strings, not
    /// null.
    /// </summary>
    public string SourceLineId { get; set; } = "";
    public string ExternalProductId { get; set; } = "";
    public string TaxRateCode { get; set; } = "";
}
