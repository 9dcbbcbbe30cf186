/*
 * Builds the plain-text lines of an archive certificate from ArchiveCertificateData. Labels and
 * yes/no or ok/failed words go through the caller's tr translator, while data values are appended
 * untranslated. The output runs in a fixed order: identity, file, counts, settlement and
 * verification sections, then a closing note. Optional rows (app version, audit block hash,
 * manifest name, mismatch list) are left out when empty.
 */
using System.Globalization;
namespace CalneRel.Core.Archival;

public static class ArchiveCertificateLayout
{
    /// <summary>
    /// Width of the dashed rule under each section heading.
    /// </summary>
    private const int Sep = 64;

    public static IReadOnlyList<string> BuildLines(ArchiveCertificateData d, Func<string, string> tr) {
        if (d == null) throw new ArgumentNullException(nameof(d));
        if (tr == null) throw new ArgumentNullException(nameof(tr));
        var lines = new List<string>();
        // Only the key is translated; the value is appended as given, so "ArchiveCertState"
        // becomes "<label>: <state>".
        void Kv(string key, string value) => lines.Add(tr(key) + ": " + value);
        // Each section starts with a blank line, then the translated heading, then 64 dashes.
        void Section(string key) { lines.Add(""); lines.Add(tr(key)); lines.Add(new string('-', Sep)); }
        // Groups thousands with the invariant culture, so 1234567 prints as "1,234,567" whatever
        // the machine's culture.
        static string N(long v) => v.ToString("N0", CultureInfo.InvariantCulture);

        Section("ArchiveCertSectionIdentity");
        Kv("ArchiveCertFiscalYear", d.FiscalYear.ToString(CultureInfo.InvariantCulture));
        Kv("ArchiveCertState", d.State);
        Kv("ArchiveCertBusinessNui", d.BusinessNui.ToString(CultureInfo.InvariantCulture));
        Kv("ArchiveCertPos", d.PosId.ToString(CultureInfo.InvariantCulture));
        Kv("ArchiveCertBranch", d.BranchId.ToString(CultureInfo.InvariantCulture));
        // Shows the seal time twice, first in the machine's local zone and then as stored with a
        // UTC suffix.
        Kv("ArchiveCertCreated", $"{d.SealedUtc.ToLocalTime():yyyy-MM-dd HH:mm} ({d.SealedUtc:yyyy-MM-dd HH:mm} UTC)");
        if (!string.IsNullOrWhiteSpace(d.AppVersion)) Kv("ArchiveCertAppVersion", d.AppVersion);

        Section("ArchiveCertSectionFile");
        Kv("ArchiveCertFileName", d.FileName);
        Kv("ArchiveCertFileSize", HumanSize(d.FileSize));
        Kv("ArchiveCertEncrypted", tr(d.IsEncrypted ? "ArchiveCertYes" : "ArchiveCertNo"));
        Kv("ArchiveCertSha", d.FileSha256);
        if (!string.IsNullOrWhiteSpace(d.AuditBlockHash)) Kv("ArchiveCertAuditBlockHash", d.AuditBlockHash);
        if (!string.IsNullOrWhiteSpace(d.ManifestName)) Kv("ArchiveCertManifest", d.ManifestName);

        Section("ArchiveCertSectionCounts");
        Kv("ArchiveCertTransactions", N(d.TransactionCount));
        Kv("ArchiveCertItems", N(d.TransactionItemCount));
        Kv("ArchiveCertAuditLogs", N(d.FiscalAuditLogCount));
        Kv("ArchiveCertAuditTrail", N(d.TransactionAuditTrailCount));
        Kv("ArchiveCertAccessLogs", N(d.SystemAccessLogCount));
        Kv("ArchiveCertErrorLogs", N(d.SystemErrorLogCount));
        Kv("ArchiveCertLedgerRows", N(d.LedgerRowCount));

        Section("ArchiveCertSectionSettlement");
        Kv("ArchiveCertConfirmed", N(d.ConfirmedCount));
        Kv("ArchiveCertRejected", N(d.RejectedCount));
        Kv("ArchiveCertNotSent", N(d.NotSentCount));
        Kv("ArchiveCertSentUnconfirmed", N(d.SentUnconfirmedCount));

        Section("ArchiveCertSectionVerification");
        Kv("ArchiveCertVerifyStatus", tr(d.VerifyOk ? "ArchiveCertResultOk" : "ArchiveCertResultFailed"));
        // Unlike the seal time, the verification time is not converted and keeps seconds.
        Kv("ArchiveCertVerifyTime", $"{d.VerifiedAtUtc:yyyy-MM-dd HH:mm:ss} UTC");
        if (!d.VerifyOk && d.VerifyMismatches.Count > 0)
            Kv("ArchiveCertVerifyIssues", string.Join("; ", d.VerifyMismatches));

        // A blank line separates the last section from the translated closing note.
        lines.Add("");
        lines.Add(tr("ArchiveCertNote"));
        return lines;
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit reaches GB, printing at most one
    /// decimal. For example, 1536 becomes "1.5 KB", and 5 TB stays in GB as "5120 GB". Zero or
    /// negative sizes print "0 KB".
    /// </summary>
    private static string HumanSize(long bytes) {
        if (bytes <= 0) return "0 KB";
        string[] units = { "B", "KB", "MB", "GB" };
        double size = bytes;
        int unit = 0;
        while (size >= 1024d && unit < units.Length - 1) {
            size /= 1024d;
            unit++;
        }
        return string.Format(CultureInfo.InvariantCulture, "{0:0.#} {1}", size, units[unit]);
    }
}
