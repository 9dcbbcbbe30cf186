/*
 * SQLite table row that records an action and its details against a transaction, indexed by
 * TransactionId.
 */
using SQLite;

namespace CalneRel.Models.Database;

[Table("TransactionLogs")]
public class TransactionLog
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    [Indexed]
    public int TransactionId { get; set; }

    public string? Action { get; set; }

    public string? Details { get; set; }

    public DateTime CreatedDate { get; set; }
}
