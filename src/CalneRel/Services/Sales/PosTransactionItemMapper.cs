using CalneRel.Core;
using CalneRel.Models.Database;
using CalneRel.ViewModels;

namespace CalneRel.Services.Sales;

/// <summary>
/// Cart → TransactionItem mapping. Pure and static.
///
/// The plain branch converts the net unit price to gross (NetToGrossUnitPrice + RoundCents);
/// the per-item branch uses the gross unit (override, else PriceWithVat) and splits the paid
/// gross so that Net + Tax == Gross.
/// </summary>
public static class PosTransactionItemMapper
{
    /// <summary>Index-preserving projection.</summary>
    public static List<TransactionItem> MapLines(IEnumerable<CartItem> items, DateTime createdDate)
        => (items ?? Enumerable.Empty<CartItem>()).Select(ci => MapLine(ci, createdDate)).ToList();

    /// <summary>
    /// Throws on a null cart item; a null product is not checked and would throw on first use.
    /// </summary>
    public static TransactionItem MapLine(CartItem ci, DateTime createdDate)
    {
        ArgumentNullException.ThrowIfNull(ci);
        var p = ci.Product;
        // A blank unit is stored as "pcs".
        var unit = string.IsNullOrWhiteSpace(p.Unit) ? "pcs" : p.Unit;

        // Plain lines store a net unit price and derive tax as gross minus net, so the two always
        // sum to the paid gross.
        if (!HasPerItemDiscount(ci))
        {
            var grossUnitPrice = FiscalMath.NetToGrossUnitPrice(ci.UnitPrice, p.TaxRate);
            var lineTotalGross = PosLineDiscount.PaidGross(grossUnitPrice, ci.Quantity, 0m);
            var lineTotalNet   = FiscalMath.NetOfGross(lineTotalGross, p.TaxRate);
            return new TransactionItem {
                ProductId      = p.Id,
                ProductCode    = p.ProductCode ?? "",
                ProductName    = p.Name,
                Quantity       = ci.Quantity,
                UnitPrice      = ci.UnitPrice,                    // net
                TotalAmount    = lineTotalNet,                    // net (TaxAmount + TotalAmount == paid)
                Unit           = unit,
                CategoryCode   = p.CategoryCode,
                TaxRate        = p.TaxRate,
                TaxRateCode    = p.TaxRateCode,
                TaxAmount      = lineTotalGross - lineTotalNet,
                CreatedDate    = createdDate,
                // UnitPriceGross stays the full gross unit.
                UnitPriceGross = grossUnitPrice
            };
        }

        // Gross line math: override gross unit if set, otherwise PriceWithVat.
        var taxRate = p.TaxRate;
        // Same zero-means-unset rule as the gross price capture, so stored and displayed prices
        // match.
        var grossUnit = ci.GrossUnitPriceOverride is { } gu && gu != 0m ? gu : p.PriceWithVat;
        var lineDiscountGross = ci.LineDiscountGross ?? 0m;
        // A stored paid gross wins over recomputing from unit, quantity and discount.
        var paidGross = ci.LinePaidGross ?? PosLineDiscount.PaidGross(grossUnit, ci.Quantity, lineDiscountGross);
        var paidNet = FiscalMath.NetOfGross(paidGross, taxRate);
        // Tax is the remainder, keeping net + tax equal to the paid gross to the cent.
        var paidTax = paidGross - paidNet;
        return new TransactionItem
        {
            ProductId      = p.Id,
            ProductCode    = p.ProductCode ?? "",
            ProductName    = p.Name,
            Quantity       = ci.Quantity,
            // UnitPrice stays NET.
            UnitPrice      = FiscalMath.GrossToNetUnitPrice(grossUnit, taxRate),
            UnitPriceGross = grossUnit,
            DiscountGross  = lineDiscountGross,
            LineDiscountPercent = ci.LineDiscountPercent,
            LineTotalGross = paidGross,
            Unit           = unit,
            CategoryCode   = p.CategoryCode,
            TaxRate        = taxRate,
            TaxRateCode    = p.TaxRateCode,
            TaxAmount      = paidTax,
            TotalAmount    = paidNet,
            CreatedDate    = createdDate
        };
    }

    // Any per-item field set (discount, paid gross or gross unit override) selects the per-item branch.
    private static bool HasPerItemDiscount(CartItem ci)
        => ci.LineDiscountGross.HasValue || ci.LinePaidGross.HasValue
           || ci.GrossUnitPriceOverride.HasValue;
}
