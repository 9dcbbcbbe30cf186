using SQLite;

namespace CalneRel.Models.Database;

/// <summary>
/// A legacy archive file of audit rows; FileHash is the Base64 SHA-256 of the stored bytes.
/// </summary>
[Table("AuditArchives")]
public class AuditArchive
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    [Unique]
    public string ArchiveName { get; set; } = "";

    public string FilePath { get; set; } = "";

    public string FileHash { get; set; } = "";

    public bool IsEncrypted { get; set; }

    public bool IsActive { get; set; }

    public DateTime CreatedDate { get; set; }
}
