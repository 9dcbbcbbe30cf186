/*
 * Turns a frozen fiscal receipt snapshot, plus its logo and emblem images, into either a printable
 * document model or a list of problems that block printing. Build first runs every check: the
 * identifier and VAT number policies, required frozen fields, original-coupon references, totals
 * reconciliation and unit-price scales. It collects all problems instead of stopping at the first
 * one. Only when that list is empty does it map items, payments, VAT groups and the return section
 * into display lines, formatting amounts from integer cents with the invariant culture. All
 * members are static and no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CalneRel.Core.Fiscal.Document;

public static class FiscalReceiptDocumentBuilder
{
    /// <summary>
    /// The validation in CollectPriceScaleProblems and the clamp in MapItem both read this bound,
    /// so changing it moves both together.
    /// </summary>
    public const int MaxUnitPriceScale = 4;
    /// <summary>
    /// Drops trailing zeros up to four decimals, so a quantity of 2.5000 prints as "2.5" and 3
    /// prints as "3".
    /// </summary>
    private const string QuantityFormat = "0.####";

    /// <summary>
    /// The optional issuedOffline flag is ORed with the snapshot's own flag, so a caller can mark a
    /// coupon offline but can never clear it.
    /// </summary>
    public static RenderResult Build(
        FiscalReceiptSnapshot snapshot,
        byte[]? businessLogo,
        byte[]? fiscalEmblem,
        bool isReprintCopy,
        bool issuedOffline = false)
    {
        // A null snapshot throws instead of producing a Blocked result.
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));

        // Problems are accumulated rather than returned early, so a single Blocked result lists
        // every defect at once.
        var problems = new List<SnapshotProblem>();

        var telradorProblem = TelradorIdentifierPolicy.Validate(snapshot.TelradorIdentifier, snapshot.Nui);
        if (telradorProblem is not null) problems.Add(telradorProblem);

        var vatProblem = VatNumberPolicy.Validate(snapshot.VatNumber);
        if (vatProblem is not null) problems.Add(vatProblem);

        if (string.IsNullOrWhiteSpace(snapshot.QrPayload))
            problems.Add(new SnapshotProblem(
                "QrPayload",
                "No signed QR payload was frozen for this coupon."));

        if (string.IsNullOrWhiteSpace(snapshot.Nuikf))
            problems.Add(new SnapshotProblem(
                "Nuikf",
                "No frozen NUIKF is available for this coupon."));

        // Zero or a negative value counts as "never allocated".
        if (snapshot.DailyCouponNumber <= 0)
            problems.Add(new SnapshotProblem(
                "DailyCouponNumber",
                "No allocated fiscal daily coupon number was frozen for this coupon."));

        // An empty byte array is treated the same as a missing emblem.
        if (fiscalEmblem is null || fiscalEmblem.Length == 0)
            problems.Add(new SnapshotProblem(
                "FiscalEmblem",
                "The official fiscal emblem asset is not available."));

        // The logo is required only when the snapshot recorded a hash for it. A logo supplied
        // without a hash is still accepted and printed.
        if (snapshot.BusinessLogoSha256 is not null && businessLogo is null)
            problems.Add(new SnapshotProblem(
                "BusinessLogo",
                "The coupon was issued with a business logo whose asset is no longer available."));

        // The cast does not check the value. Any integer that is not Sale, including one outside
        // the named members, goes through the correction checks below.
        var kind = (FiscalDocumentKind)snapshot.DocumentKind;

        if (kind != FiscalDocumentKind.Sale
            && string.IsNullOrWhiteSpace(snapshot.OriginalCouponNumber))
            problems.Add(new SnapshotProblem(
                "Original",
                "A correction coupon has no frozen reference to its original coupon."));

        if (kind != FiscalDocumentKind.Sale
            && (snapshot.OriginalDailyCouponNumber is null || snapshot.OriginalDailyCouponNumber <= 0))
            problems.Add(new SnapshotProblem(
                "OriginalDailyCouponNumber",
                "A correction coupon has no frozen daily number for its original coupon."));

        // Only Return requires the section. A snapshot of another kind that still carries one has
        // it validated and mapped anyway.
        if (kind == FiscalDocumentKind.Return && snapshot.Return is null)
            problems.Add(new SnapshotProblem(
                "Return",
                "A return coupon has no frozen return section."));

        // The field name passed in becomes the problem's path, so a coupon-number problem can be
        // told apart from an original-coupon-number problem.
        var couponNumberProblem = AtkCouponNumberPolicy.Validate(
            snapshot.TelradorIdentifier, snapshot.CouponNumber, "CouponNumber");
        if (couponNumberProblem is not null) problems.Add(couponNumberProblem);

        // The original number is checked against the current TELRADOR identifier only when present, so
        // a missing reference is reported once above.
        if (kind != FiscalDocumentKind.Sale
            && !string.IsNullOrWhiteSpace(snapshot.OriginalCouponNumber))
        {
            var originalCouponNumberProblem = AtkCouponNumberPolicy.Validate(
                snapshot.TelradorIdentifier, snapshot.OriginalCouponNumber!, "OriginalCouponNumber");
            if (originalCouponNumberProblem is not null) problems.Add(originalCouponNumberProblem);
        }

        CollectTotalsReconciliationProblem(snapshot, problems);

        CollectPriceScaleProblems(snapshot.Items, "Items", problems);
        // Returned items get their own path prefix, for example
        // "Return.ReturnedItems[2].GrossUnitPriceScale".
        if (snapshot.Return is not null)
            CollectPriceScaleProblems(
                snapshot.Return.ReturnedItems, "Return.ReturnedItems", problems);

        // Past this point every required field has passed its check, which is why TelradorId and Qr are
        // built with Missing set to null.
        if (problems.Count > 0)
            return new RenderResult.Blocked(problems);

        // Original is built whenever an original number is present, whatever the kind. If Compose
        // returns null, its display text falls back to an empty string. When VatGroups is null,
        // VatLines becomes an empty list while TotalVat stays null.
        var document = new FiscalReceiptDocument
        {
            Kind = kind,
            TitleKey = TitleKey(kind, isReprintCopy),
            BusinessLogoPng = businessLogo,
            FiscalEmblemPng = fiscalEmblem,
            Party = new ReceiptParty(
                snapshot.TaxpayerName,
                snapshot.UnitName,
                snapshot.UnitNumber,
                snapshot.UnitAddress,
                snapshot.City,
                snapshot.Phone,
                snapshot.Nui,
                snapshot.VatNumber),
            OperatorName = snapshot.OperatorName,
            Original = string.IsNullOrWhiteSpace(snapshot.OriginalCouponNumber)
                ? null
                : new OriginalCouponReference(
                    snapshot.OriginalCouponNumber!,
                    snapshot.OriginalDailyCouponNumber,
                    snapshot.OriginalIssuedAtUtcTicks)
                  {
                      DailyNumberText = AtkCouponNumberPolicy.Compose(
                          snapshot.TelradorIdentifier, snapshot.OriginalCouponNumber!) ?? "",
                      IssuedAtText = ReceiptClock.Format(
                          snapshot.OriginalIssuedAtUtcTicks, snapshot.OriginalIssuedAtIsTrueUtc)
                  },
            Reason = string.IsNullOrWhiteSpace(snapshot.CorrectionReasonText) ? null
                : new CorrectionReason(ReasonKey(kind), snapshot.CorrectionReasonText!),
            Items = MapItems(snapshot.Items),
            Subtotal = Money(snapshot.SubtotalCents),
            TotalVat = TotalVatOf(snapshot.VatGroups),
            TotalDiscount = snapshot.TotalDiscountCents is { } totalDisc
                ? new ReceiptDiscountLine(
                    "DiscountTotal", snapshot.TotalDiscountPercent, Cents(totalDisc))
                : null,
            GrandTotal = Money(snapshot.GrandTotalCents),
            Payments = MapPayments(snapshot.Payments),
            Change = Money(snapshot.ChangeReturnedCents),
            VatLines = MapVat(snapshot.VatGroups ?? Array.Empty<SnapshotVatGroup>()),
            TotalWithoutVat = Money(snapshot.TotalWithoutVatCents),
            Return = MapReturn(snapshot.Return),
            ItemCount = snapshot.Items.Count,
            CouponNumber = AtkCouponNumberPolicy.Compose(
                snapshot.TelradorIdentifier, snapshot.CouponNumber),
            IssuedAtText = ReceiptClock.Format(
                snapshot.IssuedAtUtcTicks, snapshot.IssuedAtIsTrueUtc),
            TelradorId = new TelradorIdentifier(snapshot.TelradorIdentifier, Missing: null),
            Nuikf = snapshot.Nuikf,
            DailyCouponNumberText = DailyCouponNumberPolicy.Format(snapshot.DailyCouponNumber),
            Qr = new FrozenQr(snapshot.QrPayload, Missing: null),
            IsReprintCopy = isReprintCopy,
            IsTestEnvironment = snapshot.IsTestEnvironment,
            IsOfflineCoupon = snapshot.IsOfflineCoupon || issuedOffline,
            FreeTextLines = snapshot.FreeTextLines,
            PaperMm = snapshot.PaperMm,
            CharsPerLine = snapshot.CharsPerLine
        };

        return new RenderResult.Ready(document);
    }

    /// <summary>
    /// Adds one problem per offending item, with the index in its path. For example, a scale of 5
    /// on the first item yields "Items[0].GrossUnitPriceScale".
    /// </summary>
    private static void CollectPriceScaleProblems(
        IReadOnlyList<SnapshotItem> items,
        string path,
        ICollection<SnapshotProblem> problems)
    {
        for (var i = 0; i < items.Count; i++)
        {
            var scale = items[i].GrossUnitPriceScale;
            if (scale is < 0 or > MaxUnitPriceScale)
                problems.Add(new SnapshotProblem(
                    $"{path}[{i}].GrossUnitPriceScale",
                    $"Unit-price scale {scale} is outside the fiscal range 0..{MaxUnitPriceScale}."));
        }
    }

    /// <summary>
    /// A reprint copy gets the copy title whatever its kind. Kinds other than Return and
    /// Cancellation fall back to the sale title.
    /// </summary>
    private static string TitleKey(FiscalDocumentKind kind, bool isReprintCopy)
    {
        if (isReprintCopy) return "CouponTitleCopy";
        return kind switch
        {
            FiscalDocumentKind.Return => "CouponTitleReturn",
            FiscalDocumentKind.Cancellation => "CouponTitleCancellation",
            _ => "CouponTitleSale"
        };
    }

    /// <summary>
    /// Every kind except Return maps to the cancellation key. Build calls this only when correction
    /// reason text is present.
    /// </summary>
    private static string ReasonKey(FiscalDocumentKind kind) =>
        kind == FiscalDocumentKind.Return ? "ReasonReturn" : "ReasonCancellation";

    /// <summary>
    /// Requires the VAT groups' net plus VAT to equal the grand total to the exact cent. For
    /// example, net 1000 plus VAT 180 against a total of 1180 passes, but a total of 1190 adds a
    /// "Totals" problem. Snapshots without VAT groups, and cancellations, are not checked.
    /// </summary>
    private static void CollectTotalsReconciliationProblem(
        FiscalReceiptSnapshot snapshot, ICollection<SnapshotProblem> problems)
    {
        var groups = snapshot.VatGroups;
        if (groups is null || groups.Count <= 0) return;

        if (snapshot.DocumentKind == (int)FiscalDocumentKind.Cancellation) return;

        long netSum = 0;
        long vatSum = 0;
        foreach (var group in groups)
        {
            netSum += group.NetCents;
            vatSum += group.VatCents;
        }
        // No rounding tolerance is allowed: a one-cent difference is enough to block the coupon.
        if (netSum + vatSum == snapshot.GrandTotalCents) return;

        problems.Add(new SnapshotProblem(
            "Totals",
            $"The coupon's totals do not reconcile: TOTALI PA TVSH ({netSum / 100m:0.00}) plus " +
            $"TOTALI TVSH ({vatSum / 100m:0.00}) is {(netSum + vatSum) / 100m:0.00}, but TOTALI PËR PAGESË " +
            $"is {snapshot.GrandTotalCents / 100m:0.00}. The VAT groups and the coupon total were " +
            "not derived from the same per-line amounts."));
    }

    /// <summary>
    /// Returns null when there are no groups, so "no VAT section" is kept distinct from a zero VAT
    /// total.
    /// </summary>
    private static ReceiptMoney? TotalVatOf(IReadOnlyList<SnapshotVatGroup>? groups)
    {
        if (groups is null || groups.Count == 0) return null;
        long cents = 0;
        foreach (var group in groups) cents += group.VatCents;
        return Money(cents);
    }

    /// <summary>
    /// Null passes through. Otherwise the result keeps both the decimal value and its fixed
    /// two-decimal text.
    /// </summary>
    private static ReceiptMoney? Money(long? cents) =>
        cents is null ? null : new ReceiptMoney(cents.Value / 100m, Cents(cents.Value));

    /// <summary>
    /// Dividing by 100m is exact in decimal, so 12345 becomes "123.45" and -50 becomes "-0.50". The
    /// invariant culture always gives a dot separator.
    /// </summary>
    private static string Cents(long cents) =>
        (cents / 100m).ToString("F2", CultureInfo.InvariantCulture);

    private static IReadOnlyList<ReceiptItemLine> MapItems(IReadOnlyList<SnapshotItem> items)
    {
        var lines = new List<ReceiptItemLine>(items.Count);
        foreach (var item in items)
            lines.Add(MapItem(item));
        return lines;
    }

    /// <summary>
    /// The price is stored in ten-thousandths. For example, GrossUnitPriceE4 = 12500 with scale 2
    /// gives "1.25", and with a quantity of 2.5 the line reads "2.5 X 1.25".
    /// </summary>
    private static ReceiptItemLine MapItem(SnapshotItem item)
    {
        // Build blocks out-of-range scales before mapping. The clamp still keeps the format string
        // within "F0".."F4" if this method is reached with an unchecked scale.
        var scale = Math.Clamp(item.GrossUnitPriceScale, 0, MaxUnitPriceScale);
        var price = (item.GrossUnitPriceE4 / 10000m)
            .ToString("F" + scale.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        var quantity = item.Quantity.ToString(QuantityFormat, CultureInfo.InvariantCulture);
        var discount = item.DiscountCents is { } disc
            ? new ReceiptDiscountLine("DiscountLine", item.DiscountPercent, Cents(disc))
            : null;

        return new ReceiptItemLine(
            item.Name,
            quantity + " X " + price,
            Cents(item.AmountCents),
            item.TaxCode,
            discount);
    }

    /// <summary>
    /// Payment lines keep the snapshot's order, one line per payment.
    /// </summary>
    private static IReadOnlyList<ReceiptPaymentLine> MapPayments(IReadOnlyList<SnapshotPayment> payments)
    {
        var lines = new List<ReceiptPaymentLine>(payments.Count);
        foreach (var payment in payments)
            lines.Add(new ReceiptPaymentLine(PaymentKey(payment.Method), Cents(payment.AmountCents)));
        return lines;
    }

    /// <summary>
    /// The method is null-tolerant, trimmed and case-insensitive, so " Cash " maps to PaymentCash.
    /// Any unrecognised method maps to PaymentOther.
    /// </summary>
    private static string PaymentKey(string? method) =>
        (method ?? "").Trim().ToLowerInvariant() switch
        {
            "cash" => "PaymentCash",
            "card" => "PaymentCard",
            "cheque" or "check" => "PaymentCheque",
            "coupon" or "voucher" => "PaymentVoucher",
            "crypto" => "PaymentCrypto",
            "virman" or "banktransfer" => "PaymentBankTransfer",
            "sms" => "PaymentSms",
            _ => "PaymentOther"
        };

    /// <summary>
    /// Each group becomes one line showing only its code, percent and VAT amount. Net amounts
    /// appear only through TotalWithoutVat.
    /// </summary>
    private static IReadOnlyList<ReceiptVatLine> MapVat(IReadOnlyList<SnapshotVatGroup> groups)
    {
        var lines = new List<ReceiptVatLine>(groups.Count);
        foreach (var group in groups)
            lines.Add(new ReceiptVatLine(group.Code, group.Percent, Cents(group.VatCents)));
        return lines;
    }

    /// <summary>
    /// The count comes from the snapshot's returned items, which are mapped one-to-one, so it
    /// equals the number of mapped lines.
    /// </summary>
    private static ReturnSection? MapReturn(SnapshotReturnSection? section)
    {
        if (section is null) return null;
        return new ReturnSection(
            MapItems(section.ReturnedItems),
            new ReceiptMoney(section.TotalReturnedCents / 100m, Cents(section.TotalReturnedCents)),
            new ReceiptMoney(section.TotalRemainingCents / 100m, Cents(section.TotalRemainingCents)),
            section.ReturnedItems.Count);
    }
}
