/*
 * Computes a cart's discount, gross total, tax and net basis in one of two exclusive modes. If any
 * line has a positive per-item gross discount, totals are summed line by line and the cart-level
 * arguments are ignored. Otherwise a cart-level discount is taken from the undiscounted gross.
 * That discount is then spread over the lines by the coupon allocation, whose totals come back in
 * cents.
 */
using CalneRel.Core;

namespace CalneRel.Services.Sales;

public static class PosCartCalculator
{
    public static PosCartResult Compute(IReadOnlyList<PosCartLine> lines,
        bool isPercentDiscount, decimal discountPercent, decimal discountValue)
    {
        lines ??= Array.Empty<PosCartLine>();

        // Per-item lines carry explicit gross discounts → per-item path.
        if (lines.Any(l => l.LineDiscountGross > 0m))
        {
            var total          = lines.Sum(l => PosLineDiscount.PaidGross(l.GrossUnit, l.Quantity, l.LineDiscountGross));
            var tax            = lines.Sum(l => FiscalMath.VatOfGross(PosLineDiscount.PaidGross(l.GrossUnit, l.Quantity, l.LineDiscountGross), l.TaxRate));
            var discount       = lines.Sum(l => l.LineDiscountGross);
            // The net basis is floored at zero.
            var subtotalForTax = Math.Max(0m, total - tax);
            return new PosCartResult(discount, total, tax, subtotalForTax, PerItemMode: true);
        }

        // Cart-level: per-line PaidGross = full line gross (no per-line cut); the discount is
        // applied afterwards via CouponMath.Allocate.
        var gross = lines.Sum(l => PosLineDiscount.PaidGross(l.GrossUnit, l.Quantity, 0m));

        decimal discountGross = 0m;
        // With an empty cart or zero gross, the discount stays 0.
        if (gross > 0m)
            discountGross = FiscalMath.RoundCents(Math.Min(
                isPercentDiscount ? gross * Math.Max(0m, discountPercent) / 100m : Math.Max(0m, discountValue), gross));

        var allocation = CouponMath.Allocate(
            lines.Select((l, index) =>
            {
                var paid = PosLineDiscount.PaidGross(l.GrossUnit, l.Quantity, 0m);
                var tax  = FiscalMath.VatOfGross(paid, l.TaxRate);
                // Net is paid minus tax, so each line's net plus tax equals its gross. Lines are
                // numbered from 1.
                return new CouponTaxLine(CouponMath.TaxCode("", l.TaxRate), paid - tax, tax, 0, 0, index + 1);
            }).ToList(),
            discountGross);

        // The allocation's cent totals are converted back to currency units.
        var cartTotal    = allocation.Total / 100m;
        var cartTax      = allocation.TotalTax / 100m;
        var cartForTax   = allocation.TotalForTax / 100m;

        return new PosCartResult(discountGross, cartTotal, cartTax, cartForTax, PerItemMode: false);
    }
}
