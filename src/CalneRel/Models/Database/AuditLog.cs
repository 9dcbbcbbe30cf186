using SQLite;

namespace CalneRel.Models.Database;

/// <summary>
/// Generic change-log row written by LogActionAsync; old and new values are redacted JSON.
/// </summary>
[Table("AuditLogs")]
public class AuditLog
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    [Indexed]
    public string? TableName { get; set; }

    [Indexed]
    public string? Action { get; set; }

    public string? RecordId { get; set; }

    public string? OldValues { get; set; }

    public string? NewValues { get; set; }

    [Indexed]
    public int UserId { get; set; }

    [Indexed]
    public DateTime Timestamp { get; set; }
}
