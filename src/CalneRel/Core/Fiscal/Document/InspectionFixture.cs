namespace CalneRel.Core.Fiscal.Document;

/// <summary>The deterministic specimen snapshot printed by the receipt-inspection tool. Every value is an obvious
/// fixture (NUIs of zeros, couponNumber "0000000000", time 0, operator "OPERATOR SHEMBULL", a placeholder TELRADOR id),
/// so it can never be mistaken for real fiscal data.</summary>
public static class InspectionFixture
{
    /// <summary>The QR payload of every inspection rendering.</summary>
    public const string QrMarker = "MIMENIA-INSPEKTIM-JO-KUPON-FISKAL";

    /// <summary>The specimen document: a SALE with three items over two VAT groups, paid in cash with change.</summary>
    public static FiscalReceiptSnapshot Sale()
    {
        // Each item's last-but-four value is its line total in cents, and the three add up to the
        // grand total: 200 + 340 + 125 = 665.
        var items = new System.Collections.Generic.List<SnapshotItem>
        {
            new("ARTIKULL PRECIZ", "cope", 1m, 19999L, 4, 200L, "E", 0.18m, null, null, null),
            new("ARTIKULL I RREGULLT", "cope", 2m, 17000L, 2, 340L, "D", 0.08m, null, null, null),
            new("ARTIKULL ME ULJE", "kg", 0.125m, 100000L, 2, 125L, "E", 0.18m, 25L, 20m, null)
        };
        // The totals below must agree with the items. VAT group D is 315 + 25 = 340, item two's
        // total. Group E is 275 + 50 = 325, items one and three. The base without VAT is 315 + 275
        // = 590, and change is 1000 - 665 = 335.
        var doc = new FiscalReceiptSnapshot
        {
            Version = 1,
            DocumentKind = 0,
            // —— fixture identity: unmistakable, never a real value ——————————
            CouponNumber = "0000000000",
            DailyCouponNumber = 1,
            IssuedAtUtcTicks = "0",
            Nuikf = "0000000000000000",
            TaxpayerName = "SHEMBULL SH.P.K.",
            UnitName = "NJËSIA E INSPEKTIMIT",
            UnitNumber = "1",
            UnitAddress = "RRUGA E SHEMBULLIT 1",
            City = "PRISHTINË",
            Phone = "+383 44 000 000",
            Nui = "000000000",
            VatNumber = "000000000",
            OperatorName = "OPERATOR SHEMBULL",
            TelradorIdentifier = "0000000-000000000-00",
            IsTestEnvironment = false,
            IsOfflineCoupon = false,
            Items = items,
            VatGroups = new System.Collections.Generic.List<SnapshotVatGroup>
            {
                new("D", 8m, 315L, 25L),
                new("E", 18m, 275L, 50L)
            },
            Payments = new System.Collections.Generic.List<SnapshotPayment>
            {
                new("cash", 665L)
            },
            GrandTotalCents = 665L,
            TotalWithoutVatCents = 590L,
            CashTenderedCents = 1000L,
            ChangeReturnedCents = 335L,
            QrPayload = QrMarker,
            QrPayloadSha256 = FiscalReceiptSnapshotSeal.ComputeHash(QrMarker),
            FreeTextLines = new[] { "FALEMINDERIT PËR BLERJEN!" },
            PaperMm = 80, CharsPerLine = 48
        };
        // A new instance is built per call, so a caller that edits the returned lists never alters
        // later fixtures.
        return doc;
    }

    /// <summary>Banner lines stamped on every inspection rendering.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> BannerLines { get; } =
        new[] { $"VETËM PËR INSPEKTIM — JO PËR LËSHIM FISKAL" };
}
