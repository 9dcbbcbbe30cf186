/*
 * SQLite table that records when a user read a notification; UserId and NotificationId are indexed
 * separately, and nothing makes the pair unique.
 */
using SQLite;

namespace CalneRel.Models.Database;

/// <summary>Per-operator read marker for a shift notification.</summary>
[Table("NotificationReadReceipt")]
public class NotificationReadReceipt
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    [Indexed]
    public int UserId { get; set; }

    [Indexed]
    public int NotificationId { get; set; }

    public DateTime ReadUtc { get; set; }
}
