/*
 * Stores setup claims keyed by a caller-chosen ClaimKey, so a second insert under the same key
 * fails. Jti is not unique here.
 */
using SQLite;

namespace CalneRel.Models.Database
{
    [Table("IdentitySetupClaims")]
    public class IdentitySetupClaim
    {
        [PrimaryKey]
        public string ClaimKey { get; set; } = "";

        public string Jti { get; set; } = "";

        public string LocalUsername { get; set; } = "";

        public DateTime ClaimedAtUtc { get; set; }
    }
}
