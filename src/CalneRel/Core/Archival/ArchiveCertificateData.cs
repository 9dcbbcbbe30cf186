/*
 * Holds the init-only values for one sealed fiscal-year archive certificate, which
 * ArchiveCertificateLayout.BuildLines turns into text lines. Strings default to empty and
 * VerifyMismatches to an empty array, so the layout can test them with IsNullOrWhiteSpace and
 * Count without null checks.
 */
namespace CalneRel.Core.Archival;

public sealed class ArchiveCertificateData
{
    public string State { get; init; } = "";
    public int FiscalYear { get; init; }
    public long BusinessNui { get; init; }
    public long PosId { get; init; }
    public long BranchId { get; init; }
    /// <summary>
    /// Converted with ToLocalTime by the layout and also printed as stored with a UTC label.
    /// </summary>
    public DateTime SealedUtc { get; init; }
    public string AppVersion { get; init; } = "";
    public string FileName { get; init; } = "";
    public long FileSize { get; init; }
    public string FileSha256 { get; init; } = "";
    public bool IsEncrypted { get; init; }
    public long TransactionCount { get; init; }
    public long TransactionItemCount { get; init; }
    public long FiscalAuditLogCount { get; init; }
    public long TransactionAuditTrailCount { get; init; }
    public long SystemAccessLogCount { get; init; }
    public long SystemErrorLogCount { get; init; }
    public long LedgerRowCount { get; init; }
    public string AuditBlockHash { get; init; } = "";
    public string ManifestName { get; init; } = "";
    public long ConfirmedCount { get; init; }
    public long RejectedCount { get; init; }
    public long NotSentCount { get; init; }
    public long SentUnconfirmedCount { get; init; }
    public bool VerifyOk { get; init; }
    public DateTime VerifiedAtUtc { get; init; }
    /// <summary>
    /// Only listed on the certificate when VerifyOk is false and the list is not empty.
    /// </summary>
    public IReadOnlyList<string> VerifyMismatches { get; init; } = Array.Empty<string>();
}
