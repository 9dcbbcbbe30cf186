/*
 * SQLite table LocalSessionEpochs holding one epoch value per user, keyed by UserId.
 */
using SQLite;

namespace CalneRel.Models.Database;

[Table("LocalSessionEpochs")]
public class LocalSessionEpoch
{
    [PrimaryKey]
    public int UserId { get; set; }
    public long Epoch { get; set; }
}
