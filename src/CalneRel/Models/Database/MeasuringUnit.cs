using SQLite;

namespace CalneRel.Models.Database;

/// <summary>
/// ATK reference list entry: a unit of measure by its code.
/// </summary>
[Table("MeasuringUnits")]
public class MeasuringUnit
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    [Unique, NotNull]
    public string Code { get; set; } = "";

    public string? Name { get; set; }
}
