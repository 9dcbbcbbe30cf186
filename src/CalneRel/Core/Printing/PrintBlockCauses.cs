using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneRel.Core.Printing;

/// <summary>
/// Classifies why a coupon artifact could not be rendered, from the field named
/// by the renderer's failure, and chooses among several when more than one is present.
/// </summary>
public static class PrintBlockCauses
{
    private static readonly HashSet<string> FiscalIdentity = new(StringComparer.Ordinal)
    {
        // The fiscal identifier, and the buyer VAT number printed beside it.
        "TelradorIdentifier", "VatNumber",
    };

    private static readonly HashSet<string> CouponData = new(StringComparer.Ordinal)
    {
        "Snapshot", "SnapshotLinkage", "Route", "Transaction", "Document",
        "Nuikf", "QrPayload", "DailyCouponNumber", "Lines", "Kind",
        "Original", "OriginalReference", "OriginalCouponNumber",
        "OriginalDailyCouponNumber", "OriginalSnapshot", "OriginalKind",
        "OriginalItems", "ReturnedLines", "Return",
    };

    private static readonly HashSet<string> PrinterTransport = new(StringComparer.Ordinal)
    {
        "PrinterState",
        "PrintJob",
        "PaperForm",
        "Page", "Transport",
    };

    /// <summary>The cause one refused field stands for.</summary>
    public static PrintBlockCause FromField(string? field)
    {
        // Null and whitespace-only fields both mean no named field and map to the document cause.
        var f = (field ?? "").Trim();
        if (f == "") return PrintBlockCause.DocumentUnavailable;
        // Exact, case-sensitive names are checked before the sets; unknown names fall back to the
        // document cause.
        if (f == "Printer")     return PrintBlockCause.NoPrinter;
        if (f == "PaperLength") return PrintBlockCause.PaperTooShort;
        if (FiscalIdentity.Contains(f)) return PrintBlockCause.FiscalIdentityInvalid;
        if (CouponData.Contains(f))     return PrintBlockCause.CouponDataInvalid;
        if (PrinterTransport.Contains(f)) return PrintBlockCause.PrinterDelivery;
        return PrintBlockCause.DocumentUnavailable;
    }

    /// <summary>
    /// Which cause stands for the whole set, by a fixed precedence: fiscal
    /// identity, coupon data, document, paper, printer, delivery. An empty set
    /// is <see cref="PrintBlockCause.None"/>.
    /// </summary>
    public static PrintBlockCause Dominant(IEnumerable<string> fields)
    {
        // A null sequence is treated as empty.
        var causes = (fields ?? System.Array.Empty<string>()).Select(FromField).ToList();
        if (causes.Count == 0) return PrintBlockCause.None;
        // Order is precedence: the first cause present wins, whatever order the fields came in.
        foreach (var rank in new[]
        {
            PrintBlockCause.FiscalIdentityInvalid, PrintBlockCause.CouponDataInvalid,
            PrintBlockCause.DocumentUnavailable, PrintBlockCause.PaperTooShort,
            PrintBlockCause.NoPrinter, PrintBlockCause.PrinterDelivery,
        })
            if (causes.Contains(rank)) return rank;
        // Reached only if some cause outside the ranked list were produced; FromField as shown
        // always yields a ranked one.
        return PrintBlockCause.None;
    }

    /// <summary>True where trying again after the operator fixes the printer can succeed.</summary>
    public static bool RetryMayHelp(PrintBlockCause cause) =>
        cause is PrintBlockCause.NoPrinter or PrintBlockCause.PrinterDelivery;

    /// <summary>Resource key for the operator-facing explanation of <paramref name="cause"/>.</summary>
    public static string MessageKey(PrintBlockCause cause) => cause switch
    {
        PrintBlockCause.NoPrinter            => "PrintCauseNoPrinter",
        PrintBlockCause.PaperTooShort        => "PrintCausePaperTooShort",
        PrintBlockCause.PrinterDelivery      => "PrintCausePrinterDelivery",
        PrintBlockCause.FiscalIdentityInvalid => "PrintCauseFiscalIdentity",
        PrintBlockCause.CouponDataInvalid    => "PrintCauseCouponData",
        PrintBlockCause.DocumentUnavailable  => "PrintCauseDocument",
        _                                    => "PrintCauseNone",
    };
}
