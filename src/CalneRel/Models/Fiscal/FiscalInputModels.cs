/*
 * Plain holders for a tax group, a coupon line and a payment, with every amount kept as a whole
 * number (long) and the tax rate stored as text.
 */
namespace CalneRel.Models.Fiscal;

public class TaxGroup
{
    public string TaxRate { get; set; } = string.Empty;
    public long TotalForTax { get; set; }
    public long TotalTax { get; set; }
}

public class CouponItem
{
    public string Name { get; set; } = string.Empty;
    public long Price { get; set; }
    public decimal Quantity { get; set; }
    public string Unit { get; set; } = string.Empty;
    public string TaxRate { get; set; } = string.Empty;
    public long Total { get; set; }
    public string Type { get; set; } = string.Empty;
}

public class Payment
{
    public PaymentType Type { get; set; }
    public long Amount { get; set; }
}
