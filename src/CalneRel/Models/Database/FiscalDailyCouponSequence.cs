/*
 * Keeps one counter row per LocalDayTicks value, a caller-set primary key, and stores the last
 * number allocated for it.
 */
using SQLite;

namespace CalneRel.Models.Database;

[Table("FiscalDailyCouponSequence")]
public sealed class FiscalDailyCouponSequence
{
    [PrimaryKey]
    public long LocalDayTicks { get; set; }

    public int LastAllocatedNumber { get; set; }

    public DateTime UpdatedUtc { get; set; }
}
