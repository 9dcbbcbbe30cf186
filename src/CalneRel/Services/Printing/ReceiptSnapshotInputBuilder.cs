using System;
using System.Collections.Generic;
using System.Linq;
using CalneRel.Core;
using CalneRel.Core.Fiscal;
using CalneRel.Core.Fiscal.Document;
using CalneRel.Core.Printing;
using CalneRel.Models.Database;

namespace CalneRel.Services.Printing;

public static class ReceiptSnapshotInputBuilder
{
    public static ReceiptSnapshotInput Build(
        Transaction transaction,
        IReadOnlyList<TransactionItem> items,
        IReadOnlyList<decimal?> grossUnitPrices,
        ReceiptParty party,
        string operatorName,
        string telradorIdentifier,
        IReadOnlyList<string> freeTextLines,
        int paperMm,
        int charsPerLine,
        string qrPayload,
        string businessLogoSha256,
        FiscalDocumentKind kind)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(items);
        // A correction is built from the just-sealed correction row.  Never
        // perform a second live parent->lines lookup on the receipt path.
        if (kind != FiscalDocumentKind.Sale)
            throw new ArgumentException("A correction must be built from the corrected sale's sealed snapshot, not from live transaction rows.", nameof(kind));

        // The coupon record stores the invoice total discount and each line's
        // retail discount separately. Keep the receipt's printed subtotal equal
        // to the real original amount so merchants can audit the percentage rule:
        // line discounts first, then the invoice discount of the remaining subtotal.
        var itemDiscount = items.Sum(i => Math.Abs(i.DiscountGross));
        // The stored discount mixes both kinds, so subtracting the line discounts leaves the
        // invoice-level part; below half a cent it counts as none.
        var invoiceDiscount = Math.Abs(transaction.DiscountAmount) - itemDiscount;
        // A negative or sub-cent remainder from rounding is treated as no invoice discount, so no
        // subtotal or discount row is printed.
        if (invoiceDiscount < 0.005m)
            invoiceDiscount = 0m;

        var vat = GroupVat(items, transaction);
        var input = new ReceiptSnapshotInput
        {
            DocumentKind = (int)kind,
            CouponNumber = transaction.Id.ToString("D10"),
            DailyCouponNumber = transaction.DailyCouponNumber,
            // A paid or voided sale never changes its sealed issue instant.
            IssuedAtUtcTicks = FiscalIssuedInstantPolicy.PrintedInstantUtc(transaction).Ticks,
            IssuedAtIsTrueUtc = true,
            Nuikf = transaction.FiscalNumber ?? "",
            Party = party,
            OperatorName = operatorName ?? "",
            TelradorIdentifier = telradorIdentifier ?? "",
            IsTestEnvironment = transaction.IsTest,
            IsOfflineCoupon = transaction.IsOffline,
            Lines = MapLines(items, grossUnitPrices),
            VatGroups = vat,
            Payments = MapPayments(transaction),
            GrandTotalCents = Cents(transaction.TotalAmount),
            TotalWithoutVatCents = vat.Sum(g => g.NetCents),
            SubtotalCents = invoiceDiscount == 0m ? null : Cents(transaction.SubTotal + transaction.TaxAmount + invoiceDiscount),
            TotalDiscountCents = invoiceDiscount == 0m ? null : Cents(invoiceDiscount),
            TotalDiscountPercent = InvoiceDiscountPercent(invoiceDiscount, transaction.SubTotal + transaction.TaxAmount + invoiceDiscount),
            CashTenderedCents = transaction.CashTendered == 0m ? null : Cents(transaction.CashTendered),
            ChangeReturnedCents = transaction.ChangeReturned == 0m ? null : Cents(transaction.ChangeReturned),
            QrPayload = qrPayload ?? "",
            BusinessLogoSha256 = businessLogoSha256,
            FreeTextLines = freeTextLines ?? Array.Empty<string>(),
            PaperMm = paperMm,
            CharsPerLine = charsPerLine
        };
        return input;
    }

    /// <summary>
    /// Build a correction PDF <b>only</b> from the just-sealed correction row,
    /// the immutable original snapshot and the return capture already applied
    /// to that row — no parent Transaction / TransactionItem fetch.  The
    /// original coupon + issue instant pair the two documents as one sale.
    /// </summary>
    public static ReceiptSnapshotInput BuildCorrectionFromSnapshot(
        Transaction correction,
        FiscalReceiptSnapshot original,
        ReceiptParty party,
        string operatorName,
        string telradorIdentifier,
        IReadOnlyList<string> freeTextLines,
        int paperMm,
        int charsPerLine,
        string qrPayload,
        string businessLogoSha256,
        FiscalDocumentKind kind,
        ReturnCapture returnCapture)
    {
        ArgumentNullException.ThrowIfNull(correction);
        ArgumentNullException.ThrowIfNull(original);
        if (kind == FiscalDocumentKind.Sale)
            throw new ArgumentException("A sale is not a correction.", nameof(kind));

        var input = new ReceiptSnapshotInput
        {
            DocumentKind = (int)kind,
            CouponNumber = correction.Id.ToString("D10"),
            DailyCouponNumber = correction.DailyCouponNumber,
            IssuedAtUtcTicks = FiscalIssuedInstantPolicy.PrintedInstantUtc(correction).Ticks,
            IssuedAtIsTrueUtc = true,
            Nuikf = correction.FiscalNumber ?? "",
            IsTestEnvironment = correction.IsTest,
            IsOfflineCoupon = correction.IsOffline,
            CorrectionReasonText = string.IsNullOrWhiteSpace(correction.VoidReason)
                ? null
                : correction.VoidReason,
            Party = party,
            OperatorName = operatorName ?? "",
            TelradorIdentifier = telradorIdentifier ?? "",
            QrPayload = qrPayload ?? "",
            BusinessLogoSha256 = businessLogoSha256,
            FreeTextLines = freeTextLines ?? Array.Empty<string>(),
            PaperMm = paperMm,
            CharsPerLine = charsPerLine,
            // Lines and totals from the sealed original snapshot.
            Lines = FromSnapshotLines(original.Items),
            VatGroups = original.VatGroups,
            Payments = original.Payments,
            GrandTotalCents = original.GrandTotalCents,
            TotalWithoutVatCents = original.TotalWithoutVatCents,
            SubtotalCents = original.SubtotalCents,
            TotalDiscountCents = original.TotalDiscountCents,
            TotalDiscountPercent = original.TotalDiscountPercent,
            CashTenderedCents = original.CashTenderedCents,
            ChangeReturnedCents = original.ChangeReturnedCents,
            // The ORIGINAL coupon's evidence, from the sealed snapshot.
            OriginalCouponNumber = original.CouponNumber,
            OriginalDailyCouponNumber = original.DailyCouponNumber > 0 ? original.DailyCouponNumber : null,
            OriginalIssuedAtUtcTicks = ParseTicks(original.IssuedAtUtcTicks),
            OriginalIssuedAtIsTrueUtc = original.IssuedAtIsTrueUtc,
            ReturnedLines = returnCapture is null ? null : ReturnedLines(original, returnCapture),
            ReturnTotalReturnedCents = returnCapture?.TotalReturnedCents,
            ReturnTotalRemainingCents = returnCapture?.TotalRemainingCents
        };
        return input;
    }

    /// <summary>
    /// Snapshot unit prices are stored at four decimals as integers; 12345 becomes 1.2345. A null
    /// item list yields no lines.
    /// </summary>
    private static IReadOnlyList<ReceiptLineInput> FromSnapshotLines(
        IReadOnlyList<SnapshotItem> items) =>
        (items ?? Array.Empty<SnapshotItem>()).Select(i => new ReceiptLineInput(
            i.Name, i.Unit, i.Quantity,
            (decimal)i.GrossUnitPriceE4 / 10000m,
            i.AmountCents, i.TaxCode, i.TaxRate, i.DiscountCents,
            i.DiscountPercent, i.SourceTransactionItemId)).ToList();

    /// <summary>Build the correction lines from the correction's returned-state
    /// slice, reusing the original line's product name / unit / tax code.
    /// Result restates from the slice (already scaled), not from the current
    /// return page's draft preview.</summary>
    private static IReadOnlyList<ReceiptLineInput> ReturnedLines(
        FiscalReceiptSnapshot original,
        ReturnCapture capture) =>
        capture.Lines.Select(line =>
        {
            // Name, unit and tax come from the original line; when it cannot be found those print
            // blank and the unit price is left null.
            var source = CorrectionSourcePolicy.LineFor(
                original, line.SourceTransactionItemId);
            return new ReceiptLineInput(
                source?.Name ?? "",
                source?.Unit ?? "",
                line.Quantity,
                source is null
                    ? null
                    : RefundUnitPriceGross(line),
                line.AmountCents,
                source?.TaxCode ?? "",
                source?.TaxRate ?? 0m,
                line.DiscountCents,
                line.DiscountPercent,
                line.SourceTransactionItemId);
        }).ToList();

    /// Gross unit price of the returned slice (e.g. a 1 L of a 3 L sale
    /// renders as 1 × (total/3), never the full sold unit price). A
    /// zero-quantity slice (defensive; the UI never commits one) falls back
    /// to the full returned amount.
    private static decimal RefundUnitPriceGross(ReturnedLineCapture line)
    {
        // The sign of the refund amount is dropped so the unit price prints positive. Example: 3 L
        // sold for 9.00, 1 L returned at -300 cents gives a unit price of 3.0000.
        var amount = Math.Abs(line.AmountCents) / 100m;
        return line.Quantity != 0m
            ? Math.Round(amount / line.Quantity, 4, MidpointRounding.AwayFromZero)
            : amount;
    }

    /// <summary>
    /// Snapshot ticks are stored as text; an unparsable value leaves the original issue instant
    /// empty instead of failing the print.
    /// </summary>
    private static long? ParseTicks(string ticks)
    {
        return long.TryParse(ticks, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed : null;
    }

    private static IReadOnlyList<ReceiptLineInput> MapLines(
        IReadOnlyList<TransactionItem> items,
        IReadOnlyList<decimal?> grossUnitPrices)
    {
        var output = new List<ReceiptLineInput>(items.Count);
        for (var index = 0; index < items.Count; index++)
        {
            var i = items[index];
            // Caller-supplied gross prices are used only when they align one-to-one with the
            // items; a list of another length is ignored entirely.
            decimal? grossUnit = grossUnitPrices is not null && grossUnitPrices.Count == items.Count
                ? grossUnitPrices[index]
                : null;
            // A stored gross price of zero is treated as unknown rather than printed as a free
            // unit.
            grossUnit ??= i.UnitPriceGross != 0m ? i.UnitPriceGross : null;
            output.Add(new ReceiptLineInput(
                i.ProductName ?? "",
                i.Unit ?? "",
                i.Quantity,
                grossUnit,
                Cents(i.TotalAmount + i.TaxAmount),
                i.TaxRateCode ?? "",
                i.TaxRate,
                i.DiscountGross != 0m ? Cents(i.DiscountGross) : null,
                i.LineDiscountPercent,
                i.Id <= 0 ? null : i.Id));
        }
        return output;
    }

    private static IReadOnlyList<SnapshotVatGroup> GroupVat(
        IReadOnlyList<TransactionItem> items,
        Transaction transaction)
    {
        // The transaction-level discount goes in with the lines so the group totals reflect it.
        var groups = CouponMath.TaxGroups(items.Select(i => new CouponTaxLine(
            CouponMath.TaxCode(i.TaxRateCode, i.TaxRate),
            i.TotalAmount, i.TaxAmount,
            i.LineTotalGross, i.DiscountGross, i.Id)).ToList(), transaction.DiscountAmount);
        // Each tax code takes the rate of its first item; items sharing a code are assumed to
        // share a rate, and a code missing here prints 0%.
        var percent = items
            .GroupBy(i => CouponMath.TaxCode(i.TaxRateCode, i.TaxRate))
            .ToDictionary(g => g.Key, g => PercentOf(g.First().TaxRate));
        return groups
            .Select(g => new SnapshotVatGroup(
                g.Code,
                percent.TryGetValue(g.Code, out var p) ? p : 0m,
                g.TotalForTax,
                g.TotalTax))
            .ToList();
    }

    private static IReadOnlyList<SnapshotPayment> MapPayments(Transaction transaction)
    {
        // A sealed receipt shows every tender of a mixed-payment sale.  The
        // materialized split table is helper data; the stored JSON envelope
        // (or the parent's primary method) remains the authoritative
        // coupon/receipt payment view.
        var legs = CouponPayments.Resolve(transaction.PaymentsJson, transaction.PaymentMethod, transaction.TotalAmount);
        return legs
            .Select(p => new SnapshotPayment(p.Item1 ?? "", Cents(p.Item2)))
            .ToList();
    }

    /// <summary>
    /// Rates below 1 are taken as fractions (0.2 becomes 20); rates of 1 and above are assumed
    /// already to be percents.
    /// </summary>
    private static decimal PercentOf(decimal rate) =>
        rate < 1m ? rate * 100m : rate;

    /// <summary>
    /// Rounds half away from zero, so 0.005 becomes 1 cent and -0.005 becomes -1.
    /// </summary>
    private static long Cents(decimal value) =>
        decimal.ToInt64(Math.Round(value * 100m, 0, MidpointRounding.AwayFromZero));

    private static decimal? InvoiceDiscountPercent(decimal discount, decimal baseAmount)
    {
        if (discount <= 0m || baseAmount <= 0m) return null;
        // Tries whole, one-decimal and two-decimal percentages in turn and returns the first whose
        // re-applied amount matches the discount to the cent. Example: 10.00 off 30.00 gives
        // 33.33, since 33% yields 9.90 and 33.3% yields 9.99.
        var raw = discount / baseAmount * 100m;
        foreach (var decimals in new[] { 0, 1, 2 })
        {
            var rounded = Math.Round(raw, decimals, MidpointRounding.AwayFromZero);
            if (rounded <= 0m) continue;
            var encoded = Math.Round(baseAmount * rounded / 100m, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(encoded - discount) < 0.005m) return rounded;
        }
        // No short percentage reproduces the amount exactly, so the percentage is left off rather
        // than printed inexactly.
        return null;
    }
}
