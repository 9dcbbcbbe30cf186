/*
 * Builds the plain-text lines of a ledger report. Header yields summary lines and a column heading
 * framed by 92-dash separators. FormatRows yields one fixed-width line per log row, plus an
 * indented exception line when the row has one. Both are lazy iterators, so the caller's
 * enumeration produces the lines.
 */
using CalneRel.Models.Database;

namespace CalneRel.Services;

public static class LedgerPdfLayout
{
    public const int SeparatorWidth = 92;

    public static IEnumerable<string> Header(
        DateTime fromUtc,
        DateTime toUtc,
        bool chainIntact,
        long? brokenAtSeq,
        int totalRowsInLedger,
        int rowsInRange,
        DateTime generatedAtUtc)
    {
        yield return $"Range:     {fromUtc:yyyy-MM-dd HH:mm} to {toUtc:yyyy-MM-dd HH:mm} (UTC)";
        // Intact gives the row count. A broken chain with a positive brokenAtSeq names that
        // sequence number, and a null or non-positive brokenAtSeq is reported as a head or archive
        // boundary mismatch.
        yield return chainIntact
            ? $"Chain:     INTACT ({totalRowsInLedger} rows in ledger)"
            : brokenAtSeq is > 0
                ? $"Chain:     BROKEN at #{brokenAtSeq} ({totalRowsInLedger} rows in ledger)"
                : $"Chain:     BROKEN — external head/archive boundary mismatch ({totalRowsInLedger} rows in ledger)";
        yield return $"Rows:      {rowsInRange} in range";
        yield return $"Generated: {generatedAtUtc:yyyy-MM-dd HH:mm:ss} (UTC)";
        yield return new string('-', SeparatorWidth);
        // Column widths are 6, 19, 10, 10, 14 and 16, and these must stay in step with the padding
        // in FormatRows.
        yield return $"{"Seq",-6} {"TimestampUTC",-19} {"Phase",-10} {"Verdict",-10} {"Txn",-14} {"NUIKF",-16} HTTP";
        yield return new string('-', SeparatorWidth);
    }

    public static IEnumerable<string> FormatRows(IEnumerable<FiscalTransmissionLog> rows)
    {
        foreach (var r in rows)
        {
            // A null HttpStatus prints as nothing at the end of the line.
            yield return $"{r.Seq,-6} {r.TimestampUtc:yyyy-MM-dd HH:mm:ss} {Truncate(r.Phase, 10),-10} {Truncate(r.Verdict, 10),-10} {Truncate(r.TransactionNumber, 14),-14} {Truncate(r.Nuikf, 16),-16} {r.HttpStatus}";
            var detail = Detail(r);
            if (!string.IsNullOrWhiteSpace(detail))
                yield return "      " + Truncate(detail, 86);
        }
    }

    /// <summary>
    /// Returns "Type: message", or just the message when there is no type, or "" when both are
    /// blank; a type with no message gives "Type: ".
    /// </summary>
    private static string Detail(FiscalTransmissionLog r)
    {
        var type = r.ExceptionType ?? "";
        var msg = r.ExceptionMessage ?? "";
        if (string.IsNullOrWhiteSpace(type) && string.IsNullOrWhiteSpace(msg)) return "";
        if (!string.IsNullOrWhiteSpace(type)) return type + ": " + msg;
        return msg;
    }

    /// <summary>
    /// Longer text is cut and "..." is appended, so the result can be up to three characters longer
    /// than maxLength: "ABCDEFGHIJKL" at 10 gives "ABCDEFGHIJ...".
    /// </summary>
    public static string Truncate(string? text, int maxLength)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return text.Length <= maxLength ? text : text[..maxLength] + "...";
    }
}
