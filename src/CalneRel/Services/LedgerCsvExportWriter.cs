/*
 * Writes transmission-log ledger rows as CSV. WriteHeader emits the fixed column list once, then
 * WriteRow emits one line per FiscalTransmissionLog in the same column order. Text fields pass
 * through Csv for quoting, and null values become empty fields.
 */
using System.Globalization;
using CalneRel.Models.Database;

namespace CalneRel.Services;

public static class LedgerCsvExportWriter
{
    /// <summary>
    /// These are 20 column names, and their order must match the write order in WriteRow.
    /// </summary>
    public const string HeaderColumns =
        "Seq,TimestampUtc,Phase,Trigger,TransactionNumber,Nuikf,AtkTransactionId,Attempt,PayloadSha256," +
        "RequestUrl,Environment,Connectivity,OperatorId,HttpStatus,Verdict,ExceptionType,ExceptionMessage," +
        "ResponseBody,PrevHash,RowHash";

    public static void WriteHeader(TextWriter w)
    {
        w.Write(HeaderColumns);
        w.Write(Environment.NewLine);
    }

    /// <summary>
    /// Seq and AttemptNumber are written unquoted. The timestamp uses the round-trip "O" format
    /// with the invariant culture, and a null HttpStatus becomes an empty field.
    /// </summary>
    public static void WriteRow(TextWriter w, FiscalTransmissionLog r)
    {
        w.Write(r.Seq); w.Write(',');
        w.Write(Csv(r.TimestampUtc.ToString("O", CultureInfo.InvariantCulture))); w.Write(',');
        w.Write(Csv(r.Phase)); w.Write(',');
        w.Write(Csv(r.Trigger)); w.Write(',');
        w.Write(Csv(r.TransactionNumber)); w.Write(',');
        w.Write(Csv(r.Nuikf)); w.Write(',');
        w.Write(Csv(r.AtkTransactionId)); w.Write(',');
        w.Write(r.AttemptNumber); w.Write(',');
        w.Write(Csv(r.PayloadSha256)); w.Write(',');
        w.Write(Csv(r.RequestUrl)); w.Write(',');
        w.Write(Csv(r.Environment)); w.Write(',');
        w.Write(Csv(r.ConnectivityState)); w.Write(',');
        w.Write(Csv(r.OperatorId)); w.Write(',');
        w.Write(r.HttpStatus?.ToString(CultureInfo.InvariantCulture) ?? ""); w.Write(',');
        w.Write(Csv(r.Verdict)); w.Write(',');
        w.Write(Csv(r.ExceptionType)); w.Write(',');
        w.Write(Csv(r.ExceptionMessage)); w.Write(',');
        w.Write(Csv(r.ResponseBody)); w.Write(',');
        w.Write(Csv(r.PrevHash)); w.Write(',');
        w.Write(Csv(r.RowHash));
        w.Write('\n');
    }

    private static string Csv(string? v)
    {
        if (v is null) v = string.Empty;
        // A field with a comma, a quote or a line break is wrapped in quotes with its inner quotes
        // doubled, so a"b,c becomes "a""b,c".
        if (v.Contains(',') || v.Contains('"') || v.Contains('\n') || v.Contains('\r'))
            return '"' + v.Replace("\"", "\"\"") + '"';
        return v;
    }
}
