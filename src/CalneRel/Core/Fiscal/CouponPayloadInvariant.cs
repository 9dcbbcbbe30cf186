using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneRel.Core.Fiscal;

/// <summary>One coupon item as the payload check sees it: its gross total, VAT-rate code and unit price, amounts in ten-thousandths.</summary>
public readonly record struct CouponPayloadItem(long TotalTenThousandths, string? TaxCode, long UnitPriceTenThousandths = 0);

/// <summary>One VAT group: net and VAT in whole cents (items already settled to the cent).</summary>
public readonly record struct CouponPayloadTaxGroup(string? TaxCode, long NetCents, long TaxCents);

/// <summary>
/// The before-send guard for a coupon's printed/transmitted totals.
///
/// The invariant — net + VAT = total, payments = total, and per-VAT-group
/// sums equal the coupon header — is checked here before the coupon is issued,
/// because once issued the coupon cannot be taken back. The parameter shapes
/// are mixed (header and payments in cents, items in ten-thousandths).
///
/// It does NOT replace ATK's own verification; it only stops an inconsistent
/// coupon from reaching the Issue step.
///
/// Kept here in Core (no MAUI / SQLite references) so it is test-seamed with
/// plain `dotnet test`.
/// </summary>
public static class CouponPayloadInvariant
{
    /// <summary>
    /// Returns null when the payload is consistent, or a short reason string (the
    /// first violated check) when it is not.
    /// </summary>
    public static string? Validate(
        long totalCents,
        long netCents,
        long taxCents,
        long discountCents,
        IReadOnlyList<CouponPayloadItem> items,
        IReadOnlyList<long> paymentCents,
        IReadOnlyList<CouponPayloadTaxGroup> taxGroups,
        bool isCorrection = false)
    {
        // Null lists are treated as empty, so a null item list fails the "no items" check instead
        // of throwing.
        items ??= Array.Empty<CouponPayloadItem>();
        paymentCents ??= Array.Empty<long>();
        taxGroups ??= Array.Empty<CouponPayloadTaxGroup>();

        // Header arithmetic.
        if (netCents + taxCents != totalCents)
            return $"net {netCents} + VAT {taxCents} != total {totalCents}";
        // A header such as net 150 plus VAT -50 equal to total 100 passes the sum above, and is
        // caught here.
        if (totalCents < 0 || netCents < 0 || taxCents < 0)
            return "coupon header contains a negative monetary value";
        if (discountCents < 0)
            return $"discount is negative ({discountCents})";
        if (items.Count == 0)
            return "coupon has no items";
        // The message only names corrections or sales. The check itself is the same for both.
        if (items.Any(i => i.TotalTenThousandths < 0 || i.UnitPriceTenThousandths < 0))
            return isCorrection ? "correction contains a negative item amount" : "sale contains a negative item amount";

        // item totals (ten-thousandths) settle to the whole-cent coupon total
        var itemTotalCents = items.Sum(i => i.TotalTenThousandths);
        // Items are in ten-thousandths. For example, a 12.34 total is 1234 cents, and the items
        // must add up to 123400.
        if (itemTotalCents != totalCents * 100L)
            return $"item totals {itemTotalCents} != coupon total {totalCents * 100}";

        // payments settle to the whole-cent total
        if (paymentCents.Sum() != totalCents)
            return $"payments {paymentCents.Sum()} != coupon total {totalCents}";
        // A refund payment that offsets a larger one could still balance the sum above, so signs
        // are checked on their own.
        if (paymentCents.Any(p => p < 0))
            return isCorrection ? "correction contains a negative payment" : "sale contains a negative payment";

        // VAT groups: distinct, and each equals what regrouping the items derives —
        // net = group gross − rounded VAT, VAT = rounded VAT of that group.
        if (taxGroups.Select(g => g.TaxCode).Distinct(StringComparer.Ordinal).Count() != taxGroups.Count)
            return "coupon contains duplicate VAT groups";
        if (items.Any(i => !IsAtkTaxCode(i.TaxCode)) || taxGroups.Any(g => !IsAtkTaxCode(g.TaxCode)))
            return "coupon contains an unsupported ATK VAT-rate code";
        // Whole cents are required before the division by 100 below, so that division never drops
        // a remainder.
        if (items.Any(i => (i.TotalTenThousandths % 100) != 0))
            return "item total is not settled to whole cents";
        foreach (var itemRate in items.GroupBy(i => i.TaxCode))
        {
            long gross = itemRate.Sum(i => i.TotalTenThousandths / 100);
            // VAT is rounded per item and then summed. The declared group must match that per-item
            // rounding, not a rounding of the group total.
            long tax = itemRate.Sum(i => VatCentsOfGross(i.TotalTenThousandths / 100, i.TaxCode));
            var declared = taxGroups.SingleOrDefault(g => g.TaxCode == itemRate.Key);
            // A default struct has a null TaxCode, which means no group was declared for this
            // rate.
            if (declared.TaxCode is null || declared.NetCents != gross - tax || declared.TaxCents != tax)
                return $"VAT group {itemRate.Key} does not match its paid item totals";
        }

        // A declared group with no matching items is not compared per group, but its amounts still
        // have to fit these header sums.
        if (taxGroups.Sum(g => g.NetCents) != netCents)
            return $"VAT-group net {taxGroups.Sum(g => g.NetCents)} != coupon net {netCents}";
        if (taxGroups.Sum(g => g.TaxCents) != taxCents)
            return $"VAT-group VAT {taxGroups.Sum(g => g.TaxCents)} != coupon VAT {taxCents}";
        if (taxGroups.Any(g => g.NetCents < 0 || g.TaxCents < 0))
            return isCorrection ? "correction contains a negative VAT group" : "sale contains a negative VAT group";

        return null;
    }

    /// <summary>
    /// Codes are compared as exact, case-sensitive strings, so "a" is rejected.
    /// </summary>
    private static bool IsAtkTaxCode(string? code) => code is "A" or "C" or "D" or "E";

    private static long VatCentsOfGross(long grossCents, string? code)
    {
        // A, C and any other code give a zero rate, so those groups declare net equal to gross and
        // zero VAT.
        decimal rate = code switch { "D" => 0.08m, "E" => 0.18m, _ => 0m };
        return CouponMath.ToCents(FiscalMath.VatOfGross(grossCents / 100m, rate));
    }
}
