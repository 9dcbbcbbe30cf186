using SQLite;

namespace CalneRel.Models.Database;

[Table("Users")]
public class User
{
    /// <summary>
    /// Username is unique, so two accounts cannot share a login name.
    /// </summary>
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    
    [Unique]
    public string Username { get; set; }

    /// <summary>
    /// Stored with its own Salt; the plain password is never kept in this record.
    /// </summary>
    public string PasswordHash { get; set; }

    public string Salt { get; set; }
    public string FullName { get; set; }
    /// <summary>
    /// Free text, read through ToUserRole, so unknown values act as Operator.
    /// </summary>
    public string Role { get; set; }
    public DateTime CreatedDate { get; set; }
    
    /// <summary>
    /// When this user was last logged in
    /// </summary>
    public DateTime LastLoginDate { get; set; }
    
    /// <summary>
    /// Last modification timestamp
    /// </summary>
    public DateTime? ModifiedDate { get; set; }
    
    /// <summary>
    /// Whether this user account is active
    /// </summary>
    public bool IsActive { get; set; }
    
    /// <summary>
    /// Whether this is the first account created on this device
    /// </summary>
    public bool IsFirstAccount { get; set; }

    /// <summary>
    /// True when the operator must change password before normal POS use.
    /// </summary>
    public bool MustChangePassword { get; set; }

    /// <summary>
    /// Normalized email address.
    /// </summary>
    public string? EmailNormalized { get; set; }

    /// <summary>
    /// Null until the email address has been verified.
    /// </summary>
    public DateTime? EmailVerifiedAtUtc { get; set; }

    /// <summary>
    /// Stable TELRADOR Planet account id.
    /// </summary>
    public string? PlanetAccountId { get; set; }
}
