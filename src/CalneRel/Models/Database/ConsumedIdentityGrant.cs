/*
 * Records each consumed identity grant as one row. Jti has a unique index, so a second insert with
 * the same Jti fails with a constraint error. ServerNotifiedAtUtc, NextNotifyAttemptUtc and
 * NotifyTerminalCode stay null until set, and NotifyAttemptCount starts at zero.
 */
using SQLite;

namespace CalneRel.Models.Database
{
    [Table("ConsumedIdentityGrants")]
    public class ConsumedIdentityGrant
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Unique]
        public string Jti { get; set; } = "";

        public string Purpose { get; set; } = "";

        public string PlanetAccountId { get; set; } = "";

        public string PlanetInstallationId { get; set; } = "";

        public string LocalUsername { get; set; } = "";

        public DateTime ConsumedAtUtc { get; set; }

        public DateTime ExpiresAtUtc { get; set; }

        public DateTime? ServerNotifiedAtUtc { get; set; }

        public int NotifyAttemptCount { get; set; }

        public DateTime? NextNotifyAttemptUtc { get; set; }

        public string? NotifyTerminalCode { get; set; }
    }
}
