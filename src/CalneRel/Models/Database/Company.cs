using SQLite;

namespace CalneRel.Models.Database;

/// <summary>
/// The business this installation issues receipts for; BusinessId is its NUI.
/// </summary>
[Table("Companies")]
public class Company
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    public string Name { get; set; } = "";

    public string? TaxId { get; set; }

    public string? Address { get; set; }

    public string? City { get; set; }

    public string? Phone { get; set; }

    public long? BusinessId { get; set; }

    public DateTime CreatedDate { get; set; }

    public DateTime? ModifiedDate { get; set; }

    public bool IsActive { get; set; }
}
