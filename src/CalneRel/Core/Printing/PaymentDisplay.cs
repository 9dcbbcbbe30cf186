using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CalneRel.Core.Printing;

/// <summary>What the screen and the receipt show of a sale's payment breakdown.</summary>
public static class PaymentDisplay
{
    /// <summary>
    /// How a document's payments are shown: the only means for a single-means
    /// document; otherwise every portion with its amount, or, when compact,
    /// each means once without amounts.
    /// </summary>
    public static string Summarize(
        IReadOnlyList<(string Method, decimal Amount)> lines,
        Func<string, string>? labelFor = null,
        Func<decimal, string>? money = null,
        bool compact = false)
    {
        // Null or empty input shows nothing rather than throwing.
        if (lines == null || lines.Count == 0) return string.Empty;
        labelFor ??= m => m;
        // Invariant culture keeps a dot as the decimal separator whatever the device locale.
        money ??= a => a.ToString("0.00", CultureInfo.InvariantCulture);
        // A single-means document shows only the label, never the amount.
        if (lines.Count == 1) return labelFor(lines[0].Method ?? string.Empty);

        // Compact mode dedupes on the label text after labelFor, so two cash portions show "Cash"
        // once.
        return compact
            ? string.Join(" + ", lines.Select(l => labelFor(l.Method ?? string.Empty)).Distinct())
            : string.Join(" · ",
                lines.Select(l => labelFor(l.Method ?? string.Empty) + " " + money(l.Amount)));
    }
}
