using SQLite;

namespace CalneRel.Models.Database;

/// <summary>
/// ATK reference list entry: a goods or service category by its code.
/// </summary>
[Table("GoodsServiceCategories")]
public class GoodsServiceCategory
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    [Unique, NotNull]
    public string Code { get; set; } = "";

    public string? Name { get; set; }
}
