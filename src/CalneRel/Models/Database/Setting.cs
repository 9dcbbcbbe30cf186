using SQLite;

namespace CalneRel.Models.Database;

/// <summary>
/// One key/value application setting; Key is unique.
/// </summary>
[Table("Settings")]
public class Setting
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    [Unique, NotNull]
    public string Key { get; set; } = "";

    public string? Value { get; set; }

    public string? Description { get; set; }

    public DateTime ModifiedDate { get; set; }
}
