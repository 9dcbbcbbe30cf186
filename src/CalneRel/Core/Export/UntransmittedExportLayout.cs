/*
 * Builds the human-readable text of the untransmitted-coupon export. It provides a header block
 * with the summary counts, one heading block per bucket section, and a multi-line block for each
 * coupon. All label text goes through the caller's tr translator, while data values are inserted
 * as stored. Money always shows two decimals, quantities up to three, and blank values print as an
 * em dash. The three line-producing methods are iterators, so their argument checks only throw
 * once the caller starts enumerating.
 */
using System.Globalization;

namespace CalneRel.Core.Export;

public static class UntransmittedExportLayout
{
    /// <summary>
    /// Width of the "=" and "-" rules used in the header and section blocks.
    /// </summary>
    const int Sep = 92;

    /// <summary>
    /// Because this method uses yield, a null meta or tr throws only when enumeration begins, not
    /// at the call. The rejected count line appears only when IncludeRejected is set.
    /// </summary>
    public static IEnumerable<string> HeaderLines(UntransmittedExportMeta meta, Func<string, string> tr) {
        if (meta == null) throw new ArgumentNullException(nameof(meta));
        if (tr == null) throw new ArgumentNullException(nameof(tr));

        yield return tr("AtkExportLegalBasis");
        yield return new string('=', Sep);
        yield return tr("AtkExportBusiness") + ": " + meta.BusinessIdentity;
        yield return tr("AtkExportEnvironment") + ": " + meta.Environment;
        yield return tr("AtkExportRange") + ": " + meta.RangeText;
        yield return tr("AtkExportGenerated") + ": " + meta.GeneratedUtc;
        yield return "";
        yield return tr("AtkExportSummary");
        yield return "  " + tr("AtkExportNotTransmitted") + ": " + N(meta.NotTransmittedCount);
        yield return "  " + tr("AtkExportSentUnconfirmed") + ": " + N(meta.SentUnconfirmedCount);
        if (meta.IncludeRejected)
            yield return "  " + tr("AtkExportRejected") + ": " + N(meta.RejectedCount);
        yield return new string('=', Sep);
    }

    /// <summary>
    /// A rejected section adds an explanatory note line. An empty section gets a "no coupons" line,
    /// so a section is never left with only its heading.
    /// </summary>
    public static IEnumerable<string> SectionLines(UntransmittedBucket bucket, int count, Func<string, string> tr) {
        if (tr == null) throw new ArgumentNullException(nameof(tr));
        yield return "";
        yield return SectionTitle(bucket, count, tr);
        yield return new string('-', Sep);
        if (bucket == UntransmittedBucket.Rejected) yield return tr("AtkExportRejectedNote");
        if (count == 0) yield return tr("AtkExportNoCoupons");
    }

    /// <summary>
    /// Any bucket other than the three exportable ones reuses the not-transmitted title. The count
    /// follows two spaces, e.g. "&lt;title&gt;  (1,234)".
    /// </summary>
    public static string SectionTitle(UntransmittedBucket bucket, int count, Func<string, string> tr) {
        var key = bucket switch {
            UntransmittedBucket.NotTransmitted => "AtkExportSectionNotTransmitted",
            UntransmittedBucket.SentUnconfirmed => "AtkExportSectionSentUnconfirmed",
            UntransmittedBucket.Rejected => "AtkExportSectionRejected",
            _ => "AtkExportSectionNotTransmitted",
        };
        return tr(key) + "  (" + N(count) + ")";
    }

    /// <summary>
    /// Emits a fixed order: the summary line, then state and sync, then the NUIKF line, then the
    /// optional issue-identity block, customer, payment, error and items, ending with a blank
    /// separator line.
    /// </summary>
    public static IEnumerable<string> CouponLines(UntransmittedExportRow r, Func<string, string> tr) {
        if (r == null) throw new ArgumentNullException(nameof(r));
        if (tr == null) throw new ArgumentNullException(nameof(tr));

        var flags = "";
        // Flags are appended to the end of the first line, e.g. " [OFFLINE] [TEST]".
        if (r.IsOffline) flags += " [OFFLINE]";
        if (r.IsTest) flags += " [TEST]";

        yield return $"#{r.TransactionNumber}   {r.DateTimeLocal}   {Money(r.TotalAmount)} {r.Currency}" +
                     $"   ({tr("AtkExportTax")} {Money(r.TaxAmount)}){flags}";
        // The retry count is shown only when it is above zero.
        yield return $"   {tr("AtkExportState")}: {r.SubmissionState}   {tr("AtkExportSync")}: {r.Status}" +
                     (r.SyncRetryCount > 0 ? $"   {tr("AtkExportRetries")}: {r.SyncRetryCount}" : "");
        // NUIKF is always printed, as an em dash when blank. ATK-ID and the last-sent time are
        // added only when present.
        var atk = "   NUIKF: " + Dash(r.Nuikf);
        if (!string.IsNullOrWhiteSpace(r.AtkTransactionId)) atk += "   ATK-ID: " + r.AtkTransactionId;
        if (!string.IsNullOrWhiteSpace(r.LastSubmissionUtc)) atk += "   " + tr("AtkExportLastSent") + ": " + r.LastSubmissionUtc;
        yield return atk;
        if (HasSnapshot(r)) {
            yield return $"   {tr("AtkExportIssuedWith")}: NUI {Dash(r.FiscalNuiAtIssue)} · "
                       + $"POS {Dash(r.FiscalPosAtIssue)} · {tr("AtkExportBranch")} {Dash(r.FiscalBranchAtIssue)} · {Dash(r.FiscalEnvAtIssue)}";
            // The fingerprint is passed through FiscalIdentitySnapshotDisplay.ShortenFingerprint
            // before printing.
            if (!string.IsNullOrWhiteSpace(r.CertFingerprintAtIssue))
                yield return "     " + tr("AtkExportCert") + ": " + FiscalIdentitySnapshotDisplay.ShortenFingerprint(r.CertFingerprintAtIssue);
            if (!string.IsNullOrWhiteSpace(r.CertSubjectAtIssue))
                yield return "     " + tr("AtkExportCertSubject") + ": " + r.CertSubjectAtIssue;
            // The identity capture time reuses the "AtkExportGenerated" label.
            if (!string.IsNullOrWhiteSpace(r.IdentityCapturedUtc))
                yield return "     " + tr("AtkExportGenerated") + ": " + r.IdentityCapturedUtc;
        }
        // Printed when either the name or the tax ID is present. With only a tax ID, "123", the
        // line reads "— (123)". With only a name, the trailing space is trimmed.
        if (!string.IsNullOrWhiteSpace(r.CustomerName) || !string.IsNullOrWhiteSpace(r.CustomerTaxId))
            yield return $"   {tr("AtkExportCustomer")}: {Dash(r.CustomerName)} {(string.IsNullOrWhiteSpace(r.CustomerTaxId) ? "" : "(" + r.CustomerTaxId + ")")}".TrimEnd();
        yield return "   " + tr("AtkExportPayment") + ": " + Dash(r.PaymentSummary);
        if (!string.IsNullOrWhiteSpace(r.LastError)) yield return "   " + tr("AtkExportError") + ": " + r.LastError;
        if (r.Items != null && r.Items.Count > 0) {
            yield return "   " + tr("AtkExportItems") + ":";
            // Example: quantity 2.5, code "B1", tax code "A", total 3 gives "- 2.5 x Bread [B1]
            // (A) = 3.00".
            foreach (var it in r.Items) {
                yield return "     - " + Qty(it.Quantity) + " x " + it.Name
                           + (string.IsNullOrWhiteSpace(it.Code) ? "" : " [" + it.Code + "]")
                           + (string.IsNullOrWhiteSpace(it.TaxRateCode) ? "" : " (" + it.TaxRateCode + ")")
                           + " = " + Money(it.LineTotal);
            }
        }
        yield return "";
    }

    /// <summary>
    /// Only the fingerprint, NUI or capture time trigger the block. A row with only POS, branch or
    /// environment values gets no identity block.
    /// </summary>
    static bool HasSnapshot(UntransmittedExportRow r) =>
        !string.IsNullOrWhiteSpace(r.CertFingerprintAtIssue)
        || !string.IsNullOrWhiteSpace(r.FiscalNuiAtIssue)
        || !string.IsNullOrWhiteSpace(r.IdentityCapturedUtc);

    static string N(int v) => v.ToString("N0", CultureInfo.InvariantCulture);
    static string Money(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);
    static string Qty(decimal d) => d.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Whitespace-only strings also print as an em dash.
    /// </summary>
    static string Dash(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s!;
}
