/*
 * Builds the plain-text lines of a fixed-width audit report. Header yields the period, log type,
 * record count, generation time and one "key: value" line per device entry, then the column
 * captions between two dashed separators. FormatRows yields one padded line per log, plus an
 * indented details line when the details are not blank. Both are lazy iterators, so nothing is
 * formatted until the caller enumerates them.
 */
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;

namespace CalneRel.Services;

/// <summary>
/// Pure, renderer-independent lines for the fixed-width audit report.
/// </summary>
public static class AuditPdfLayout
{
    public const int SeparatorWidth = 92;

    public static IEnumerable<string> Header(
        IEnumerable<KeyValuePair<string, string>> deviceHeader,
        DateTime startDate,
        DateTime endDate,
        string logType,
        int totalRecords,
        DateTime generatedAt)
    {
        yield return string.Format(AppResources.AuditPdfPeriodFormat, startDate, endDate);
        // A null log type prints the "all" caption instead.
        yield return string.Format(AppResources.AuditPdfLogTypeFormat, logType ?? AppResources.AuditPdfAll);
        yield return string.Format(AppResources.AuditPdfRecordsFormat, totalRecords);
        yield return string.Format(AppResources.AuditPdfGeneratedFormat, generatedAt);
        foreach (var item in deviceHeader)
        {
            yield return $"{item.Key}: {item.Value}";
        }
        yield return new string('-', SeparatorWidth);
        yield return ColumnHeader();
        yield return new string('-', SeparatorWidth);
    }

    /// <summary>
    /// The widths and alignments here match FormatRows, so captions sit over their columns: Amount
    /// is right-aligned in 10, the rest are left-aligned.
    /// </summary>
    public static string ColumnHeader() =>
        $"{Fit(AppResources.AuditPdfTableId, 5),-5} {Fit(AppResources.AuditPdfTableTimestamp, 19),-19} {Fit(AppResources.AuditPdfTableType, 14),-14} {Fit(AppResources.AuditPdfTableActor, 12),-12} {Fit(AppResources.AuditPdfTableAmount, 10),10} {Fit(AppResources.AuditPdfTableFiscalNumber, 16),-16} OK";

    /// <summary>
    /// Cuts without an ellipsis, so a caption never grows past its column; a 20-character caption
    /// in the 19-wide timestamp column keeps its first 19 characters.
    /// </summary>
    private static string Fit(string caption, int width)
    {
        caption ??= string.Empty;
        return caption.Length > width ? caption[..width] : caption;
    }

    public static IEnumerable<string> FormatRows(IEnumerable<FiscalAuditLog> logs)
    {
        foreach (var log in logs)
        {
            // A missing amount leaves the 10-wide column blank, and a Success of null prints "N"
            // just as false does.
            yield return $"{log.Id,-5} {log.Timestamp:yyyy-MM-dd HH:mm:ss} {Truncate(log.LogType, 14),-14} {Truncate(log.Username, 12),-12} {(log.Amount?.ToString("F2") ?? ""),10} {Truncate(log.FiscalNumber, 16),-16} {(log.Success == true ? "Y" : "N")}";
            if (!string.IsNullOrWhiteSpace(log.Details))
            {
                yield return $"      {Truncate(log.Details, 86)}";
            }
        }
    }

    public static string Truncate(string? text, int maxLength)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        // A cut value is maxLength + 3 characters long because of the appended "...".
        return text.Length <= maxLength ? text : text[..maxLength] + "...";
    }
}
