/*
 * Writes untransmitted coupons as CSV with CRLF line endings. WriteHeader emits the fixed column
 * list, and each WriteRow emits one record whose fields follow the same order. Text is quoted only
 * when it contains a comma, quote, CR or LF. Numbers are formatted with the invariant culture, so
 * the decimal point is always a dot.
 */
using System.Globalization;

namespace CalneRel.Core.Export;

public static class UntransmittedCsvWriter
{
    /// <summary>
    /// The 28 column names must stay in the same order as the 28 fields built in WriteRow. Adding a
    /// column means changing both places.
    /// </summary>
    public const string HeaderColumns =
        "Bucket,TransactionNumber,DateTime,Total,Tax,Currency,PaymentMethod,CustomerName,CustomerTaxId,"
        + "SubmissionState,Status,Offline,Test,NUIKF,AtkTransactionId,LastSubmissionUtc,SyncRetryCount,"
        + "LastError,Operator,ItemSummary,IssueNui,IssuePosId,IssueBranchId,IssueAppId,IssueEnvironment,"
        + "IssueCertSha256,IssueCertSubject,IssueCapturedUtc";

    public static void WriteHeader(TextWriter w) {
        if (w == null) throw new ArgumentNullException(nameof(w));
        w.Write(HeaderColumns);
        // Lines end with CRLF whatever the host platform's newline is.
        w.Write("\r\n");
    }

    public static void WriteRow(TextWriter w, UntransmittedExportRow r) {
        if (w == null) throw new ArgumentNullException(nameof(w));
        if (r == null) throw new ArgumentNullException(nameof(r));

        // The position of each entry must match HeaderColumns. The IssueAppId column always gets
        // an empty field, which keeps the later columns aligned.
        string[] f = {
            Csv(UntransmittedExportClassifier.BucketCode(r.Bucket)),
            Csv(r.TransactionNumber),
            Csv(r.DateTimeLocal),
            Csv(Num(r.TotalAmount)),
            Csv(Num(r.TaxAmount)),
            Csv(r.Currency),
            Csv(r.PaymentSummary),
            Csv(r.CustomerName),
            Csv(r.CustomerTaxId),
            Csv(r.SubmissionState),
            Csv(r.Status),
            Csv(r.IsOffline ? "1" : "0"),
            Csv(r.IsTest ? "1" : "0"),
            Csv(r.Nuikf),
            Csv(r.AtkTransactionId),
            Csv(r.LastSubmissionUtc),
            Csv(r.SyncRetryCount.ToString(CultureInfo.InvariantCulture)),
            Csv(r.LastError),
            Csv(r.Operator),
            Csv(r.ItemSummary),
            Csv(r.FiscalNuiAtIssue),
            Csv(r.FiscalPosAtIssue),
            Csv(r.FiscalBranchAtIssue),
            Csv(string.Empty),
            Csv(r.FiscalEnvAtIssue),
            Csv(r.CertFingerprintAtIssue),
            Csv(r.CertSubjectAtIssue),
            Csv(r.IdentityCapturedUtc),
        };
        w.Write(string.Join(",", f));
        w.Write("\r\n");
    }

    /// <summary>
    /// Keeps up to four decimals and drops trailing zeros: 12.50m gives "12.5" and 3m gives "3".
    /// </summary>
    static string Num(decimal d) => d.ToString("0.####", CultureInfo.InvariantCulture);

    static readonly char[] QuoteTriggers = { ',', '"', '\n', '\r' };

    /// <summary>
    /// A null value becomes an empty field. A value needing quotes is wrapped and its inner quotes
    /// doubled, so a"b,c becomes "a""b,c".
    /// </summary>
    static string Csv(string? v) {
        var s = v ?? string.Empty;
        if (s.IndexOfAny(QuoteTriggers) >= 0)
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }
}
