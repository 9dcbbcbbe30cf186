using CalneRel.Models.Database;

namespace CalneRel.ViewModels;

/// <summary>
/// One cart line. UnitPrice is net; the per-item fields are null unless the line carries its own
/// gross price, discount or paid total.
/// </summary>
public class CartItem
{
    public Product Product { get; set; } = null!;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TotalPrice { get; set; }
    public decimal? GrossUnitPriceOverride { get; set; }
    public decimal? LineDiscountGross { get; set; }
    public decimal? LinePaidGross { get; set; }
    public decimal? LineDiscountPercent { get; set; }
}
