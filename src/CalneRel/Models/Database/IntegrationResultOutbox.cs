/*
 * SQLite row for one retained integration result, keyed by an auto-incremented Id and indexed for
 * lookup by message id, source key, terminal flag and pending file publish.
 */
using SQLite;

namespace CalneRel.Models.Database;

/// <summary>
/// One retained integration identity: either an original result or a terminal
/// correction result.
/// </summary>
public class IntegrationResultOutbox
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    /// <summary>
    /// Nullable, so a row need not link to an inbox record.
    /// </summary>
    public int? IntegrationInboxId { get; set; }

    [NotNull, Indexed]
    public string MessageId { get; set; } = "";

    [NotNull]
    public long Revision { get; set; }

    [NotNull]
    public string Operation { get; set; } = "";

    [NotNull, Indexed]
    public string SourceKey { get; set; } = "";

    [NotNull]
    public string ContentHash { get; set; } = "";

    [NotNull]
    public string ResultJson { get; set; } = "";

    /// <summary>
    /// These indexed flags let queries select terminal rows, or rows that still need a file
    /// publish, without a full scan.
    /// </summary>
    [NotNull, Indexed]
    public bool Terminal { get; set; }

    [NotNull, Indexed]
    public bool RequiresFilePublish { get; set; }

    [NotNull]
    public long PublishedRevision { get; set; }

    [NotNull]
    public string LastTransport { get; set; } = "";

    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
