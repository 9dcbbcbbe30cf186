/*
 * Describes one fiscal-year archive for a BusinessNui, PosId and FiscalYear, with those three
 * columns indexed for lookup. Each row records the covered date range, per-table row counts, the
 * ledger sequence span and boundary hashes, and the file and manifest details. State starts as
 * "Sealed".
 */
using SQLite;

namespace CalneRel.Models.Database;

[Table("FiscalYearArchives")]
public class FiscalYearArchive
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    [Indexed]
    public long BusinessNui { get; set; }

    [Indexed]
    public long PosId { get; set; }

    /// <summary>
    /// Not indexed, unlike BusinessNui and PosId, so lookups by branch alone need a scan.
    /// </summary>
    public long BranchId { get; set; }

    [Indexed]
    public int FiscalYear { get; set; }

    public int SchemaVersion { get; set; }

    /// <summary>
    /// With an inclusive start and an exclusive end, archives whose ranges meet end to end count
    /// each instant exactly once.
    /// </summary>
    public DateTime RangeStartInclusive { get; set; }

    public DateTime RangeEndExclusive { get; set; }

    public long TransactionCount { get; set; }
    public long TransactionItemCount { get; set; }
    public long FiscalAuditLogCount { get; set; }
    public long TransactionAuditTrailCount { get; set; }
    public long SystemAccessLogCount { get; set; }
    public long SystemErrorLogCount { get; set; }
    public long LedgerRowCount { get; set; }

    public long FileSize { get; set; }
    public bool IsEncrypted { get; set; }

    public long LedgerFromSeq { get; set; }
    public long LedgerToSeq { get; set; }

    public bool ChainVerifiedAtArchive { get; set; }
    public DateTime SealedUtc { get; set; }
    /// <summary>
    /// Null until a purge time is written; SealedUtc above is non-nullable.
    /// </summary>
    public DateTime? PurgedUtc { get; set; }

    public string? CreatedBy { get; set; }

    public string AppVersion { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    public string FileSha256 { get; set; } = "";

    public string AuditBlockHash { get; set; } = "";
    public string LedgerFirstPrevHash { get; set; } = "";
    public string LedgerLastRowHash { get; set; } = "";

    [Indexed]
    public string State { get; set; } = "Sealed";
}
