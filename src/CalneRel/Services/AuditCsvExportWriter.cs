using System.Globalization;
using CalneRel.Models.Database;

namespace CalneRel.Services;

/// <summary>
/// CSV audit-export writer: a commented preamble, the column header, and one
/// row per audit-log entry.
///
/// Serialisation: Escape() quote-doubles any value containing a comma,
/// quote, or newline and wraps it in quotes, with a leading empty-string
/// guard.
/// </summary>
public static class AuditCsvExportWriter
{
    public static string ColumnHeader => CalneRel.Resources.Strings.AppResources.AuditCsvColumnHeader;

    public static void WritePreamble(TextWriter w, IEnumerable<KeyValuePair<string, string>> header,
        DateTime startDate, DateTime endDate, DateTime generatedAtUtc)
    {
        // Keys are written unescaped; only the values are escaped.
        foreach (var kv in header) w.WriteLine("# " + kv.Key + "," + Escape(kv.Value ?? ""));
        w.WriteLine($"# {CalneRel.Resources.Strings.AppResources.AuditExportStartLabel},{startDate:o}");
        w.WriteLine($"# {CalneRel.Resources.Strings.AppResources.AuditExportEndLabel},{endDate:o}");
        w.WriteLine($"# {CalneRel.Resources.Strings.AppResources.AuditExportGeneratedLabel},{generatedAtUtc:o}");
    }

    public static void WriteColumnHeader(TextWriter w) => w.WriteLine(ColumnHeader);

    /// <summary>
    /// Timestamp uses a fixed format and Amount uses the invariant culture, so the amount
    /// always stays within a single column.
    /// </summary>
    public static void WriteRow(TextWriter w, FiscalAuditLog log) =>
        w.WriteLine($"{log.Id},{Escape(log.LogType)},{log.Timestamp:yyyy-MM-dd HH:mm:ss},{Escape(log.Username)},{Escape(log.TransactionNumber)},{Convert.ToString(log.Amount, CultureInfo.InvariantCulture)},{Escape(log.FiscalNumber)},{Escape(log.ErrorCode)},{Escape(log.Details)},{Escape(log.IpAddress)},{Escape(log.DeviceId)},{log.Success}");

    private static string Escape(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // A bare carriage return is not a trigger for quoting; only comma, quote and newline are.
        if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }
}
