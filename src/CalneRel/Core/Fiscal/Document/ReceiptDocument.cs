using System;
using System.Collections.Generic;
using System.Globalization;

namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// Rule thicknesses, turned from millimetres into device pixels.
/// </summary>
public static class ReceiptRuleMetrics
{
    /// <summary>
    /// 0.25 mm at 72 DPI is 0.71 pixels, which a device maps to one dot on a good
    /// day and to nothing otherwise, so no rule is thinner than this.
    /// </summary>
    public const int MinimumDots = 3;

    public const float HairlineMm = 0.25f;

    /// <summary>0.4 mm on the reference receipt.</summary>
    public const float BandMm = 0.4f;

    /// <summary>1.0 mm on the reference receipt.</summary>
    public const float BandDashMm = 1.0f;

    /// <summary>0.8 mm on the reference receipt.</summary>
    public const float BandGapMm = 0.8f;

    public static float ThicknessPixels(ReceiptRuleStyle style, float dpi)
    {
        float raw = ReceiptGeometry.MillimetresToPixels(style == ReceiptRuleStyle.Band ? BandMm : HairlineMm, dpi);
        // The raw width is rounded up to whole dots and then raised to MinimumDots. At 72 DPI a
        // 0.25 mm hairline gives 0.71 pixels, which rounds up to 1 and is then raised to 3. Heavy
        // is built on the hairline width, because only Band selects BandMm.
        float atLeastThreeDots = Math.Max(MinimumDots, MathF.Ceiling(raw));

        // Two strokes where there was one: the rule reads as twice as heavy, while a
        // hairline on its own lines is unchanged.
        return style == ReceiptRuleStyle.Heavy ? atLeastThreeDots * 2 : atLeastThreeDots;
    }

    /// <summary>
    /// Dash and gap lengths are held to at least one pixel, so a dashed band never loses its
    /// pattern at a low DPI.
    /// </summary>
    public static float BandDashPixels(float dpi) =>
        Math.Max(1, MathF.Ceiling(ReceiptGeometry.MillimetresToPixels(BandDashMm, dpi)));

    public static float BandGapPixels(float dpi) =>
        Math.Max(1, MathF.Ceiling(ReceiptGeometry.MillimetresToPixels(BandGapMm, dpi)));

    /// <summary>
    /// This reports the thickness actually drawn after rounding and the minimum are applied, not
    /// the nominal millimetres. At 72 DPI a hairline reads as 3 pixels, about 1.06 mm.
    /// </summary>
    public static float ThicknessMillimetres(ReceiptRuleStyle style, float dpi) =>
        ReceiptGeometry.PixelsToMillimetres(ThicknessPixels(style, dpi), dpi);
}

/// <summary>
/// One result of laying a coupon out: either printable blocks, or the problems that
/// make it impossible to print. There is no third state - a coupon that cannot be
/// described must not be guessed at, because freezing a wrong sequence number is
/// worse than showing the cashier a blocker.
/// </summary>
public abstract record LayoutResult
{
    private LayoutResult()
    {
    }

    public sealed record Ready(IReadOnlyList<ReceiptBlock> Blocks) : LayoutResult;

    public sealed record Blocked(IReadOnlyList<SnapshotProblem> Problems) : LayoutResult;
}

/// <summary>
/// The single place that says what a coupon is made of, for every printer the
/// program has.
///
/// The caller passes the language explicitly. Nothing in here reads a culture, a
/// settings object, or a persisted value: the same receipt must read identically on
/// the first printout, on every later print, and on a copy printed after a hardware
/// swap.
/// </summary>
public static class ReceiptLayout
{
    /// <summary>
    /// The fiscal currency mark, printed after every currency amount on the coupon.
    /// </summary>
    public const string CurrencySymbol = "€";

    /// <summary>
    /// Lays a coupon out. <paramref name="document"/> is already frozen - this
    /// function reads nothing else, so two calls with an equal snapshot and equal
    /// settings produce equal blocks.
    ///
    /// A blocked document is not an exception: the caller turns the problems into a
    /// user-action blocker without having printed a single byte.
    /// </summary>
    public static LayoutResult Build(FiscalReceiptDocument document, ReceiptLanguage language)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        // Every label goes through the language the caller passed in. Nothing here falls back to
        // the current culture.
        string T(string key) => ReceiptLabels.Resolve(key, language);

        // A correction coupon's original reference is a required line under the
        // title. A correction that cannot say which invoice it corrects must not be
        // printed, force-printed as a sale, or accepted with a note: it is a blocker,
        // handled before a single byte reaches the printer.
        if (document.Kind is FiscalDocumentKind.Refund or FiscalDocumentKind.Correction &&
            document.Original?.IsPrintable != true)
        {
            // The problem is returned before any block is built, so a blocked correction never
            // yields a partial layout.
            return new LayoutResult.Blocked(
            [
                new SnapshotProblem(
                    "OriginalReference",
                    "This correction coupon does not carry the original coupon's daily number and issue date, so the reference line required below the title cannot be printed. The coupon needs manual review; it must not be issued as an ordinary sale.")
            ]);
        }

        var blocks = new List<ReceiptBlock>();

        // The business logo. Nothing is printed when the slot is empty: "no logo"
        // reaches the layout as an absent PNG.
        byte[] logoBytes = document.BusinessLogoPng;
        // A null array or a zero-length one both mean "no logo", and either way no block is
        // emitted.
        if (logoBytes is { Length: > 0 })
        {
            blocks.Add(new ReceiptBlock.BusinessLogo(document.BusinessLogoPng));
        }

        AddLabelled(blocks, T("Taxpayer"), document.Party.TaxpayerName);
        AddLabelled(blocks, T("UnitName"), document.Party.UnitName);
        AddLabelled(blocks, T("UnitNumber"), document.Party.UnitNumber);
        AddLabelled(blocks, T("UnitAddress"), document.Party.UnitAddress);
        AddLabelled(blocks, T("City"), document.Party.City);
        AddLabelled(blocks, T("Phone"), document.Party.Phone);

        // ID and VAT are emphasised: a number transcribed one digit off returns
        // nothing from the verification lookup.
        blocks.Add(new ReceiptBlock.LabelledCentered(T("Nui"), (document.Party.Nui ?? "").Trim(), Emphasis: true));

        // The VAT line is optional. One pure rule decides: a blank value is no line.
        if (VatNumberPolicy.ShouldRender(document.Party.VatNumber))
        {
            blocks.Add(new ReceiptBlock.LabelledCentered(T("VatNumber"), document.Party.VatNumber.Trim(), Emphasis: true));
        }

        // The band drawn across the full width after the taxpayer block.
        blocks.Add(new ReceiptBlock.Rule(ReceiptRuleStyle.Band, ReceiptRuleRole.AfterIdentity));

        if (!string.IsNullOrWhiteSpace(document.OperatorName))
        {
            blocks.Add(new ReceiptBlock.Operator(T("Operator") + ": " + document.OperatorName));
        }

        blocks.Add(new ReceiptBlock.Title(T(document.TitleKey)));

        if (document.IsOfflineCoupon)
        {
            blocks.Add(new ReceiptBlock.Stamp(Stamped(T("StampOffline"))));
        }

        // A correction coupon carries the original coupon's daily number and issue
        // date as a required line under the title, then - if the cashier wrote one -
        // the reason, before the items.
        if (document.Kind is FiscalDocumentKind.Refund or FiscalDocumentKind.Correction)
        {
            // Original is read without a null check because the guard at the top has already
            // returned Blocked for these kinds unless Original is printable.
            blocks.Add(new ReceiptBlock.OriginalReference(
                T("OriginalCouponNumber"),
                document.Original.DailyNumberText,
                T("OriginalIssuedAt"),
                document.Original.IssuedAtText));

            // A reason that is null, empty or only whitespace leaves no line at all, not an empty
            // labelled row.
            if (document.Reason is { } reason && !string.IsNullOrWhiteSpace(reason.Text))
            {
                blocks.Add(new ReceiptBlock.CorrectionReasonLine(T(reason.LabelKey), reason.Text.Trim()));
            }

            // A hairline closes the correction block, before the column header.
            blocks.Add(new ReceiptBlock.Rule(ReceiptRuleStyle.Hairline, ReceiptRuleRole.AfterOriginalReference));
        }

        blocks.Add(new ReceiptBlock.ColumnHeader(T("ColumnItem"), T("ColumnQtyPrice"), T("ColumnAmount")));
        blocks.Add(new ReceiptBlock.Rule(ReceiptRuleStyle.Hairline, ReceiptRuleRole.UnderColumnHeader));

        foreach (ReceiptItemLine item in document.Items)
        {
            // A sale item's discount is passed through Negative so it prints with a minus. A
            // returned item's discount further down is printed as captured, with no sign added.
            blocks.Add(new ReceiptBlock.ItemRow(item.Name, item.QuantityAndPriceText, item.AmountText, item.TaxCode));

            if (item.Discount is { } discount)
            {
                blocks.Add(new ReceiptBlock.DiscountRow(
                    DiscountLabel(T("DiscountLine"), discount.Percent),
                    Negative(discount.AmountText),
                    Indented: true));
            }
        }

        // The item list closes with a hairline, then the INVOICE SUBTOTAL and TOTAL
        // DISCOUNT block, then the heavy rule. Without a discount the block is absent
        // whole and the hairline falls above TOTAL OWED.
        if (document.Subtotal is not null || document.TotalDiscount is not null)
        {
            // This hairline is emitted when either value is present, so a lone subtotal or a lone
            // total discount still opens the block.
            blocks.Add(new ReceiptBlock.Rule(ReceiptRuleStyle.Hairline, ReceiptRuleRole.AboveInvoiceDiscount));
        }

        if (document.Subtotal is { } subtotal)
        {
            blocks.Add(new ReceiptBlock.TwoColumn(T("Subtotal"), subtotal.Text, ReceiptAmountKind.Bare, ReceiptRowWeight.Emphasis, AlignToAmountColumn: true));
        }

        if (document.TotalDiscount is { } receiptDiscount)
        {
            blocks.Add(new ReceiptBlock.DiscountRow(
                DiscountLabel(T("DiscountTotal"), receiptDiscount.Percent),
                Negative(receiptDiscount.AmountText),
                Indented: false));
        }

        // The heavy rule closes the discount block; when the block is absent a
        // hairline stands above TOTAL OWED instead.
        bool invoiceDiscountPrinted = document.Subtotal is not null || document.TotalDiscount is not null;
        // This condition matches the one that opened the block, so the heavy rule and the opening
        // hairline always come as a pair.
        if (invoiceDiscountPrinted)
        {
            blocks.Add(new ReceiptBlock.Rule(ReceiptRuleStyle.Heavy, ReceiptRuleRole.BelowInvoiceDiscount));
        }
        else
        {
            blocks.Add(new ReceiptBlock.Rule(ReceiptRuleStyle.Hairline, ReceiptRuleRole.AboveGrandTotal));
        }

        // The gap between the rule and the row below it.
        blocks.Add(new ReceiptBlock.Spacer(ReceiptTypography.GrandTotalSpaceAboveMm));

        // With a return section the grand total drops to Emphasis weight, because the GrandTotal
        // weight moves to TOTAL REMAINING in that section.
        blocks.Add(new ReceiptBlock.TwoColumn(
            T("GrandTotal"),
            Currency(document.GrandTotal.Text),
            ReceiptAmountKind.Currency,
            document.Return is null ? ReceiptRowWeight.GrandTotal : ReceiptRowWeight.Emphasis));

        // A divider line below the total amount when a return section follows.
        if (document.Return is not null)
        {
            blocks.Add(new ReceiptBlock.Rule(ReceiptRuleStyle.Hairline, ReceiptRuleRole.BelowGrandTotal));
        }

        // Payments. Exactly one payment keeps the "Payment method: VALUE" line; two
        // or more move to a heading followed by one line per method, each ending with
        // its amount. The heading's value is empty because it is not a method.
        if (document.Payments.Count == 1)
        {
            // The single method is printed as a label with no amount, since it must equal the
            // grand total printed above.
            blocks.Add(new ReceiptBlock.TwoColumn(T("PaymentMethod"), T(document.Payments[0].MethodKey), ReceiptAmountKind.NotAnAmount));
        }
        else if (document.Payments.Count > 1)
        {
            // With zero payments neither branch runs and no payment line is printed.
            blocks.Add(new ReceiptBlock.TwoColumn(T("PaymentMethod"), "", ReceiptAmountKind.NotAnAmount));

            foreach (ReceiptPaymentLine payment in document.Payments)
            {
                blocks.Add(new ReceiptBlock.TwoColumn(T(payment.MethodKey), Currency(payment.AmountText), ReceiptAmountKind.Currency));
            }
        }

        if (document.Change is { } change)
        {
            blocks.Add(new ReceiptBlock.TwoColumn(T("Change"), Currency(change.Text), ReceiptAmountKind.Currency));
        }

        foreach (ReceiptVatLine vat in document.VatLines)
        {
            // The comparison is on the decimal value, so any representation of zero is skipped.
            // The percent is formatted with the invariant culture, so for example 18.5 prints as
            // "18.5" whatever the device language.
            if (vat.Percent == 0)
            {
                // A 0% row carries no tax and is not printed.
                continue;
            }

            blocks.Add(new ReceiptBlock.TwoColumn(
                $"{T("Vat")} {vat.Code} {vat.Percent.ToString("0.##", CultureInfo.InvariantCulture)}%",
                Currency(vat.AmountText),
                ReceiptAmountKind.Currency));
        }

        blocks.Add(new ReceiptBlock.TwoColumn(
            T("TotalWithoutVat"),
            Currency(document.TotalWithoutVat.Text),
            ReceiptAmountKind.Currency));

        // The total-VAT row appears only when the snapshot supplies that value.
        if (document.TotalVat is { } duplicateTotal)
        {
            blocks.Add(new ReceiptBlock.TwoColumn(
                T("TotalVat"),
                Currency(duplicateTotal.Text),
                ReceiptAmountKind.Currency));
        }

        blocks.Add(new ReceiptBlock.Rule(ReceiptRuleStyle.Hairline, ReceiptRuleRole.AfterVatBlock));

        // Correction coupons carry the return block after totals and VAT: returned
        // goods, the total returned, what remains, and the returned-goods count.
        if (document.Return is { } refund)
        {
            // The return section's header stands between two bands.
            blocks.Add(new ReceiptBlock.Rule(ReceiptRuleStyle.Band, ReceiptRuleRole.ReturnSectionOpen));
            blocks.Add(new ReceiptBlock.Centered(T("ReturnedItemsHeader"), Emphasis: true, Section: true));
            blocks.Add(new ReceiptBlock.Rule(ReceiptRuleStyle.Band, ReceiptRuleRole.ReturnSectionClose));

            // Returned items repeat the sale item layout: name, quantity and price, amount and tax
            // code.
            foreach (ReceiptItemLine returned in refund.ReturnedItems)
            {
                blocks.Add(new ReceiptBlock.ItemRow(returned.Name, returned.QuantityAndPriceText, returned.AmountText, returned.TaxCode));

                if (returned.Discount is { } returnedDiscount)
                {
                    blocks.Add(new ReceiptBlock.DiscountRow(
                        DiscountLabel(T("DiscountLine"), returnedDiscount.Percent),
                        returnedDiscount.AmountText,
                        Indented: true));
                }
            }

            blocks.Add(new ReceiptBlock.Rule(ReceiptRuleStyle.Hairline, ReceiptRuleRole.AboveTotalReturned));
            blocks.Add(new ReceiptBlock.TwoColumn(T("TotalReturned"), Currency(refund.TotalReturned.Text), ReceiptAmountKind.Currency, ReceiptRowWeight.Emphasis));
            blocks.Add(new ReceiptBlock.Rule(ReceiptRuleStyle.Hairline, ReceiptRuleRole.BelowTotalReturned));
            blocks.Add(new ReceiptBlock.Spacer(ReceiptTypography.GrandTotalSpaceAboveMm));
            blocks.Add(new ReceiptBlock.TwoColumn(T("TotalRemaining"), Currency(refund.TotalRemaining.Text), ReceiptAmountKind.Currency, ReceiptRowWeight.GrandTotal));
            // The same BelowGrandTotal role is used here as under the plain total, so the rule
            // under TOTAL REMAINING looks like the one under an ordinary grand total.
            blocks.Add(new ReceiptBlock.Rule(ReceiptRuleStyle.Hairline, ReceiptRuleRole.BelowGrandTotal));

            blocks.Add(new ReceiptBlock.RightAligned(T("ReturnedItemCount") + " - " +
                                                refund.ReturnedItemCount.ToString(CultureInfo.InvariantCulture)));
        }

        // The plain coupon's count right-aligns above the coupon number.
        if (document.Return is null)
        {
            // Only one count line is ever printed: ReturnedItemCount on a return coupon, ItemCount
            // otherwise.
            blocks.Add(new ReceiptBlock.RightAligned(T("ItemCount") + " - " +
                                                document.ItemCount.ToString(CultureInfo.InvariantCulture)));
        }

        // The identifier block, top down.
        blocks.Add(new ReceiptBlock.LeftAligned(document.CouponNumber));
        blocks.Add(new ReceiptBlock.TwoColumn(T("IssuedAt"), document.IssuedAtText, ReceiptAmountKind.NotAnAmount));
        // A missing TELRADOR identifier prints an empty value rather than failing, so offline coupons
        // can still lay out.
        blocks.Add(new ReceiptBlock.FooterIdentifier(T("TelradorIdentifier"), document.TelradorId.Value ?? ""));

        blocks.Add(new ReceiptBlock.LabelledLeft(T("Nuikf") + ":", document.Nuikf, LabelEmphasis: true));
        blocks.Add(new ReceiptBlock.Spacer(ReceiptTypography.DailyFiscalNumberSpaceAboveMm));

        // The 1.2 spacer above keeps the daily fiscal number apart from the NUIKF line.
        blocks.Add(new ReceiptBlock.DailyFiscalNumber(T("DailyCouponNumber") + " " + document.DailyCouponNumberText));

        // The code image, then the fiscal emblem.
        blocks.Add(new ReceiptBlock.Qr(document.Qr.Payload ?? ""));
        // The emblem is passed through without the empty check the business logo gets.
        blocks.Add(new ReceiptBlock.FiscalEmblem(document.FiscalEmblemPng));

        blocks.Add(new ReceiptBlock.Centered(T("ECoupon"), Section: false));

        foreach (string line in document.FreeTextLines)
        {
            blocks.Add(new ReceiptBlock.FreeText(line));
        }

        return new LayoutResult.Ready(blocks);
    }

    private static void AddLabelled(ICollection<ReceiptBlock> blocks, string label, string? value, bool emphasis = false)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            blocks.Add(new ReceiptBlock.LabelledCentered(label, value.Trim(), emphasis));
        }
    }

    /// <summary>
    /// A null percent leaves the bare label. A percent of 10.50 prints as "10.5%".
    /// </summary>
    private static string DiscountLabel(string label, decimal? percent) =>
        percent is { } pct
            ? $"{label} {pct.ToString("0.##", CultureInfo.InvariantCulture)}%"
            : label;

    /// <summary>
    /// "Popust" rows are negative, with a minus. Already-negative values are left
    /// exactly as they are so a captured "-4,35" is not turned into "--4,35".
    /// </summary>
    private static string Negative(string amountText)
    {
        string text = (amountText ?? "").Trim();
        // An empty amount stays empty rather than becoming a lone "-", and any text that already
        // starts with a minus is returned unchanged, so calling this twice never doubles the sign.
        if (text.Length == 0 || text.StartsWith('-'))
        {
            return text;
        }

        // "0,00" from the snapshot must not become "-0,00", which reads as a
        // refund that did not happen.
        return text.TrimStart('0', '.', ',').Length == 0 ? text : "-" + text;
    }

    /// <summary>
    /// Offline residuals are stamped visibly, the same symbol and wording on every
    /// printer.
    /// </summary>
    private static string Stamped(string text) => $"*** {text} ***";

    /// <summary>
    /// Blank amounts get no symbol, so a missing value never prints as a lone "€".
    /// </summary>
    private static string Currency(string amount) =>
        string.IsNullOrWhiteSpace(amount) ? amount : amount + CurrencySymbol;
}

/// <summary>
/// The turning of what a cashier keyed into the frozen coupon model.
///
/// Nothing in here reads a clock, a file, or a hardware id - the caller supplies
/// every fact - so two assembles of an equal input produce an equal snapshot.
/// </summary>
public static class ReceiptSnapshotAssembler
{
    public static SnapshotAssembleResult Assemble(ReceiptSnapshotInput input)
    {
        if (input is null)
        {
            throw new ArgumentNullException(nameof(input));
        }

        var problems = new List<SnapshotProblem>();

        // Every check below adds to the same list instead of returning early, so the cashier sees
        // every blocker in one pass.
        if (string.IsNullOrWhiteSpace(input.QrPayload))
        {
            problems.Add(new SnapshotProblem(nameof(ReceiptSnapshotInput.QrPayload),
                "No signed QR payload was produced for this coupon at issuance."));
        }

        if (input.Lines is null || input.Lines.Count == 0)
        {
            problems.Add(new SnapshotProblem(nameof(ReceiptSnapshotInput.Lines),
                "The coupon has no lines to freeze."));
        }

        // The VAT number rule: a blank value is no number, a non-empty one must be
        // valid.
        SnapshotProblem? vatProblem = VatNumberPolicy.Validate(input.Party?.VatNumber);
        if (vatProblem is not null)
        {
            problems.Add(vatProblem);
        }

        // Zero counts as unallocated, so daily numbers are expected to start at 1.
        if (input.DailyCouponNumber <= 0)
        {
            problems.Add(new SnapshotProblem(nameof(ReceiptSnapshotInput.DailyCouponNumber),
                "The fiscal daily coupon number was not allocated before this coupon was frozen."));
        }

        // A correction coupon must carry its original's number - the same "never
        // guess" rule as the sequence above.
        if (input.DocumentKind != (int)FiscalDocumentKind.Sale &&
            string.IsNullOrWhiteSpace(input.OriginalCouponNumber))
        {
            problems.Add(new SnapshotProblem(nameof(ReceiptSnapshotInput.OriginalCouponNumber),
                "A correction coupon must be frozen with a reference to the coupon it corrects."));
        }

        // Half a reference is the same printable gap as none.
        if (input.DocumentKind != (int)FiscalDocumentKind.Sale &&
            input.OriginalDailyCouponNumber is not (> 0))
        {
            problems.Add(new SnapshotProblem(nameof(ReceiptSnapshotInput.OriginalDailyCouponNumber),
                "A correction coupon must carry the original coupon's allocated fiscal daily number."));
        }

        if (input.DocumentKind == (int)FiscalDocumentKind.Refund &&
            (input.ReturnedLines is null || input.ReturnedLines.Count == 0))
        {
            problems.Add(new SnapshotProblem(nameof(ReceiptSnapshotInput.ReturnedLines),
                "A return coupon must be frozen with the lines that were returned."));
        }

        // The lines are mapped even when earlier checks have failed, so price-capture problems are
        // reported together with the rest.
        IReadOnlyList<SnapshotItem>? items = MapLines(input.Lines, nameof(ReceiptSnapshotInput.Lines), problems);
        // Returned lines are mapped whenever they are present, even on a non-refund kind, and any
        // such coupon gets a Return section.
        IReadOnlyList<SnapshotItem>? returnedItems = input.ReturnedLines is null
            ? null
            : MapLines(input.ReturnedLines, nameof(ReceiptSnapshotInput.ReturnedLines), problems);

        if (returnedItems is not null && input.ReturnTotalReturnedCents is null)
        {
            problems.Add(new SnapshotProblem(nameof(ReceiptSnapshotInput.ReturnTotalReturnedCents),
                "A return coupon must be frozen with the total returned."));
        }

        if (returnedItems is not null && input.ReturnTotalRemainingCents is null)
        {
            problems.Add(new SnapshotProblem(nameof(ReceiptSnapshotInput.ReturnTotalRemainingCents),
                "A return coupon must be frozen with the total remaining."));
        }

        // No snapshot is built once any problem exists, so a partial or guessed coupon is never
        // frozen.
        if (problems.Count > 0)
        {
            return new SnapshotAssembleResult(null, problems);
        }

        // Version is fixed at 1. The QR hash is taken over the same text stored in QrPayload, so
        // the two always agree.
        var snapshot = new FiscalReceiptSnapshot
        {
            Version = 1,
            DocumentKind = input.DocumentKind,
            CouponNumber = input.CouponNumber,
            DailyCouponNumber = input.DailyCouponNumber,
            IssuedAtUtcTicks = Ticks(input.IssuedAtUtcTicks),
            IssuedAtIsTrueUtc = input.IssuedAtIsTrueUtc,
            TelradorIdentifier = input.TelradorIdentifier ?? "",
            Nuikf = input.Nuikf,
            TaxpayerName = input.Party.TaxpayerName,
            UnitName = input.Party.UnitName,
            UnitNumber = input.Party.UnitNumber,
            UnitAddress = input.Party.UnitAddress,
            City = input.Party.City,
            Phone = input.Party.Phone,
            Nui = input.Party.Nui,
            VatNumber = input.Party.VatNumber,
            OperatorName = input.OperatorName,
            IsTestEnvironment = input.IsTestEnvironment,
            IsOfflineCoupon = input.IsOfflineCoupon,
            Items = items!,
            VatGroups = input.VatGroups,
            Payments = input.Payments,
            GrandTotalCents = input.GrandTotalCents,
            TotalWithoutVatCents = input.TotalWithoutVatCents,
            SubtotalCents = input.SubtotalCents,
            TotalDiscountCents = input.TotalDiscountCents,
            TotalDiscountPercent = input.TotalDiscountPercent,
            CashTenderedCents = input.CashTenderedCents,
            ChangeReturnedCents = input.ChangeReturnedCents,
            OriginalCouponNumber = input.OriginalCouponNumber,
            OriginalDailyCouponNumber = input.OriginalDailyCouponNumber,
            OriginalIssuedAtUtcTicks = input.OriginalIssuedAtUtcTicks is { } originalTicks ? Ticks(originalTicks) : null,
            OriginalIssuedAtIsTrueUtc = input.OriginalIssuedAtIsTrueUtc,
            CorrectionReasonText = input.CorrectionReasonText,
            Return = returnedItems is null
                ? null
                : new SnapshotReturnSection(returnedItems, input.ReturnTotalReturnedCents ?? 0, input.ReturnTotalRemainingCents ?? 0),
            QrPayload = input.QrPayload ?? "",
            QrPayloadSha256 = FiscalReceiptSnapshotSeal.ComputeHash(input.QrPayload ?? ""),
            BusinessLogoSha256 = input.BusinessLogoSha256,
            FreeTextLines = input.FreeTextLines,
            PaperMm = input.PaperMm,
            CharsPerLine = input.CharsPerLine
        };

        return new SnapshotAssembleResult(snapshot, Array.Empty<SnapshotProblem>());
    }

    /// <summary>
    /// An uncaptured unit price cannot enter the frozen coupon. It becomes a
    /// snapshot problem that blocks the issue before any fiscal state is
    /// allocated.
    /// </summary>
    private static IReadOnlyList<SnapshotItem>? MapLines(
        IReadOnlyList<ReceiptLineInput>? lines,
        string path,
        ICollection<SnapshotProblem> problems)
    {
        if (lines is null)
        {
            return null;
        }

        var output = new List<SnapshotItem>(lines.Count);

        for (int index = 0; index < lines.Count; index++)
        {
            ReceiptLineInput line = lines[index];

            // A line with no cart price goes through CaptureAbsent, so it fails with a problem
            // message instead of defaulting to zero.
            UnitPriceCaptureResult capture = line.GrossUnitPriceFromCart is { } captured
                ? UnitPriceCapture.Capture(captured)
                : UnitPriceCapture.CaptureAbsent();

            if (!capture.IsCaptured)
            {
                // The path names the failing line by its position, for example
                // "Lines[2].GrossUnitPrice". The line is skipped, so the output may be shorter
                // than the input, but the caller discards it whenever a problem was added.
                problems.Add(new SnapshotProblem(
                    $"{path}[{index}].GrossUnitPrice",
                    capture.Problem));
                continue;
            }

            output.Add(new SnapshotItem(
                line.Name,
                line.Unit,
                line.Quantity,
                capture.E4,
                capture.Scale,
                line.AmountCents,
                line.TaxCode,
                line.TaxRate,
                line.DiscountCents,
                line.DiscountPercent,
                line.SourceTransactionItemId));
        }

        return output;
    }

    /// <summary>
    /// Ticks are stored as invariant-culture text, so the snapshot is the same on every device
    /// locale.
    /// </summary>
    private static string Ticks(long value) => value.ToString(CultureInfo.InvariantCulture);
}
