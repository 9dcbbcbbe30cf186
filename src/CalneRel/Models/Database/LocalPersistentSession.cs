/*
 * SQLite table LocalPersistentSessions with one row per stored user session, holding a token hash,
 * a revocation epoch, creation and last-use times, and a revoked flag.
 */
using SQLite;

namespace CalneRel.Models.Database;

[Table("LocalPersistentSessions")]
public class LocalPersistentSession
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    public int UserId { get; set; }

    public string TokenHash { get; set; } = "";

    public long RevocationEpoch { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime LastUsedAtUtc { get; set; }

    public bool IsRevoked { get; set; }
}
