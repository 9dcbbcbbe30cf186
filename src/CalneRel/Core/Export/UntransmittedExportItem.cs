/*
 * One coupon line, printed by UntransmittedExportLayout.CouponLines as quantity × name, optional
 * code and tax code, then the line total.
 */
namespace CalneRel.Core.Export;

public sealed class UntransmittedExportItem
{
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    public string Code { get; set; } = "";

    public string TaxRateCode { get; set; } = "";
}
