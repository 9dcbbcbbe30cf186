#nullable enable
using System;
using System.Collections.Generic;

namespace CalneRel.Core.Reports;

/// <summary>Immutable input captured once per export and rendered as the CSV's # header lines.
/// SEMANTICS ARE FINAL — do not reword:
///   Shitje = issued non-error invoices (not Refuzuar), incl. offline.
///   Kthime/Anulim are subtracted for NETO.  Pritje = issued but not yet ATK-confirmed (kept
///   SEPARATE from the confirmed ones).</summary>
public sealed class ReportExportManifest
{
    /// <summary>
    /// Rendered verbatim into the CSV header; the wording matches the class summary and must change
    /// only with it.
    /// </summary>
    public const string SemanticsNote =
        "\"Shitje\" = kuponë të lëshuar (status i lëshuar DHE jo i Refuzuar nga ATK), përfshirë ato offline. " +
        "Kthimet/Anulimet zbriten te NETO. \"Në pritje\" = të lëshuar por ende të pakonfirmuar nga ATK " +
        "(të ndarë nga të konfirmuarat).";

    public DateTime StartDateInclusive { get; init; }

    public DateTime EndDateInclusive { get; init; }

    public DateTime GeneratedAtUtc { get; init; }

    public string AppVersion { get; init; } = "";

    public string Environment { get; init; } = "";

    /// <summary>Active filter snapshot; empty when not supplied.</summary>
    public string Filters { get; init; } = "";

    /// <summary>The # metadata lines for a period CSV. Same shape for every period type.</summary>
    public IReadOnlyList<string> ToCsvHeaderLines() =>
    [
        "# Raporti i Shitjeve — MimeNia",
        $"# Periudha: {StartDateInclusive:dd.MM.yyyy} - {EndDateInclusive:dd.MM.yyyy} (perfshirese)",
        $"# Gjeneruar (UTC): {GeneratedAtUtc:yyyy-MM-dd HH:mm:ss} UTC",
        "# Versioni i aplikacionit: " + OrDash(AppVersion),
        "# Mjedisi: " + OrDash(Environment),
        "# Filtra: " + OrDash(Filters),
        "# Semantika: " + SemanticsNote,
        "#"
    ];

    /// <summary>
    /// Blank or whitespace-only values become an em dash so a header line is never left empty;
    /// other values are trimmed.
    /// </summary>
    private static string OrDash(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s.Trim();
}
