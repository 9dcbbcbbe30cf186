/*
 * Holds the claims decoded from one signed grant. Strings default to empty rather than null, and
 * an unset ExpiresAtUtc is DateTime.MinValue, so the validator always reports it as expired.
 */
using System;

namespace CalneRel.Core.Identity;

/// <summary>The fields of a signed identity grant (<see cref="IdentityCanonical.Grant"/>).</summary>
public sealed class IdentityGrantClaims
{
    public string Alg { get; init; } = "";
    public string Kid { get; init; } = "";
    public string Jti { get; init; } = "";
    public string Purpose { get; init; } = "";
    public string PlanetAccountId { get; init; } = "";
    public string PlanetInstallationId { get; init; } = "";
    public string LocalUsername { get; init; } = "";
    public string EmailNormalized { get; init; } = "";
    public DateTime IssuedAtUtc { get; init; }
    public DateTime ExpiresAtUtc { get; init; }
}
