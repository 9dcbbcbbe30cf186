/*
 * SQLite table of installation registrations, one row per unique PlanetInstallationId, holding a
 * key thumbprint, the platform, and a status that starts as Active.
 */
using SQLite;

namespace CalneRel.Models.Database;

[Table("PlanetInstallationRegistrations")]
public class PlanetInstallationRegistration
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    [Unique]
    public string PlanetInstallationId { get; set; } = "";
    public string PublicKeyThumbprint { get; set; } = "";
    public string Platform { get; set; } = "";
    public string Status { get; set; } = "Active";
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// Registration and revocation times are nullable, so a row can exist without either.
    /// </summary>
    public DateTime? RegisteredAtUtc { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
}
