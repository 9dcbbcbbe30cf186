/*
 * SQLite table summarizing one catalog import: file name, operator, apply time, and insert, update
 * and reject counts, with a unique BatchId and a nullable UndoneUtc.
 */
using SQLite;

namespace CalneRel.Models.Database;

/// <summary>A single committed, rejected, or undone catalog import.</summary>
[Table("ProductImportBatches")]
public class ProductImportBatch
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    /// <summary>Stable import token.</summary>
    [Indexed(Unique = true)]
    public string BatchId { get; set; } = "";

    public string FileName { get; set; } = "";
    public DateTime AppliedUtc { get; set; }
    public int OperatorUserId { get; set; }
    public int InsertCount { get; set; }
    public int UpdateCount { get; set; }
    public int RejectCount { get; set; }
    /// <summary>
    /// Null means no undo has been recorded for the batch.
    /// </summary>
    public DateTime? UndoneUtc { get; set; }
}
