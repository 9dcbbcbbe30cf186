/*
 * Describes one archived span of ledger records from FromSeq to ToSeq, with both ends indexed so
 * an archive can be found by sequence number. Each row also stores the boundary hashes, the time
 * range, the record count, and the file's path, SHA-256, size and encryption flag.
 */
using SQLite;

namespace CalneRel.Models.Database;

[Table("FiscalLedgerArchives")]
public class FiscalLedgerArchive
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    public string ArchiveName { get; set; } = "";

    [Indexed]
    public long FromSeq { get; set; }

    [Indexed]
    public long ToSeq { get; set; }

    public string FirstPrevHash { get; set; } = "";

    public string LastRowHash { get; set; } = "";
    public DateTime FromTimestampUtc { get; set; }
    public DateTime ToTimestampUtc { get; set; }
    public int RecordCount { get; set; }
    public string FilePath { get; set; } = "";
    public string FileSha256 { get; set; } = "";
    public long FileSize { get; set; }
    public bool IsEncrypted { get; set; }

    public bool ChainVerifiedAtArchive { get; set; }
    public DateTime CreatedUtc { get; set; }
}
