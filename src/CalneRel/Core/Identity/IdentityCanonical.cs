using System;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace CalneRel.Core.Identity;

/// <summary>
/// The canonical input an identity signature is computed over.
///
/// <para>The signer and the verifier must agree on the <i>same bytes</i>, so every rule
/// below is meant to be reproducible by the other side:</para>
///
/// <list type="bullet">
///   <item>UTF-8 with <b>no BOM</b>.</item>
///   <item>Fields joined by the unit separator <c>U+001F</c>, in the fixed order written
///         below — the order is the contract.</item>
///   <item>Values are trimmed; an absent value is the empty string, and its position is
///         always present.</item>
///   <item>UTC timestamps in the round-trip ISO-8601 format (<c>"O"</c>).</item>
/// </list>
/// </summary>
public static class IdentityCanonical
{
    /// <summary>
    /// A control character, unlikely to occur in ordinary field text, so it does not blur field
    /// boundaries.
    /// </summary>
    private const char Sep = '\u001f';

    /// <summary>The bytes a <b>grant</b> signature is computed over.</summary>
    public static string Grant(IdentityGrantClaims c)
    {
        // Grant checks for null, whereas CompactJson dereferences its argument and throws without
        // a named parameter.
        ArgumentNullException.ThrowIfNull(c);

        // Stable order. `payload_version` is the FIRST field so a verifier can reject an
        // unknown version before it has hashed anything.
        return string.Join(Sep,
            "planet.identity.grant.v1",        // payload_version
            Line(c.Alg),
            Line(c.Kid),
            Line(c.Jti),
            Line(c.Purpose),
            Line(c.PlanetAccountId),
            Line(c.PlanetInstallationId),
            Line(c.LocalUsername),
            Line(c.EmailNormalized),
            Line(Iso(c.IssuedAtUtc)),
            Line(Iso(c.ExpiresAtUtc)));
    }

    /// <summary>The bytes a <b>device-proof</b> signature is computed over.</summary>
    public static string InstallationProof(
        string planetInstallationId,
        string challengeNonce,
        string purpose,
        DateTime issuedAtUtc)
        => string.Join(Sep,
            "planet.identity.installproof.v1",
            Line(planetInstallationId),
            Line(challengeNonce),
            Line(purpose),
            Line(Iso(issuedAtUtc)));

    /// <summary>
    /// UTF-8, no BOM. <c>Encoding.UTF8.GetBytes</c> emits no BOM; this is the only encoding the
    /// signature is ever computed over.
    /// </summary>
    public static byte[] Utf8(string canonical) => Encoding.UTF8.GetBytes(canonical);

    /// <summary>
    /// Deterministic compact JSON for the grant transport payload.
    ///
    /// <para>NOT the signing input — see <see cref="Grant"/> for that. This serializes the
    /// same ten fields as the canonical form, with keys in alphabetical order and no
    /// optional whitespace.</para>
    /// </summary>
    public static string CompactJson(IdentityGrantClaims c)
    {
        // JsonSerializer follows declaration order, so SortedGrant's property order fixes the key
        // order.
        var sorted = new SortedGrant
        {
            alg = Line(c.Alg),
            email_normalized = Line(c.EmailNormalized),
            exp = Iso(c.ExpiresAtUtc),
            iat = Iso(c.IssuedAtUtc),
            jti = Line(c.Jti),
            kid = Line(c.Kid),
            local_username = Line(c.LocalUsername),
            planet_account_id = Line(c.PlanetAccountId),
            planet_installation_id = Line(c.PlanetInstallationId),
            purpose = Line(c.Purpose),
        };
        // Default options: no indentation, and property names used exactly as declared.
        return JsonSerializer.Serialize(sorted);
    }

    /// <summary>
    /// Parse a <see cref="CompactJson"/> payload back into a claims object, or null.
    ///
    /// <para>Returns null on any parse failure.</para>
    /// </summary>
    public static IdentityGrantClaims? ParseCompactJson(string json)
    {
        // The try turns malformed JSON, a JSON null, or a type mismatch into null.
        try
        {
            // A literal JSON null deserializes to null and is handled on the next line.
            var sorted = JsonSerializer.Deserialize<SortedGrant>(json);
            if (sorted is null) return null;

            // A missing or empty iat fails TryParse, so a grant without timestamps never parses.
            if (!DateTime.TryParse(sorted.iat, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var iat))
                return null;
            if (!DateTime.TryParse(sorted.exp, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var exp))
                return null;

            // Absent string fields become empty, matching how Line treats absent values in the
            // canonical form.
            return new IdentityGrantClaims
            {
                Alg = sorted.alg ?? "",
                Kid = sorted.kid ?? "",
                Jti = sorted.jti ?? "",
                Purpose = sorted.purpose ?? "",
                PlanetAccountId = sorted.planet_account_id ?? "",
                PlanetInstallationId = sorted.planet_installation_id ?? "",
                LocalUsername = sorted.local_username ?? "",
                EmailNormalized = sorted.email_normalized ?? "",
                IssuedAtUtc = DateTime.SpecifyKind(iat, DateTimeKind.Utc),
                ExpiresAtUtc = DateTime.SpecifyKind(exp, DateTimeKind.Utc),
            };
        }
        catch { return null; }
    }

    // ── Private helpers ──────────────────────────────────────────────────────

    /// <summary>
    /// Private nested shape — properties declared in alphabetical key order.
    ///
    /// NOTE: this is a transport-payload format ONLY. The signing input is the form in
    /// <see cref="Grant"/> above.
    /// </summary>
    private sealed class SortedGrant
    {
        /// <summary>
        /// The lowercase names are the wire keys; renaming one changes the payload.
        /// </summary>
        public string? alg { get; set; }
        public string? email_normalized { get; set; }
        public string? exp { get; set; }
        public string? iat { get; set; }
        public string? jti { get; set; }
        public string? kid { get; set; }
        public string? local_username { get; set; }
        public string? planet_account_id { get; set; }
        public string? planet_installation_id { get; set; }
        public string? purpose { get; set; }
    }

    /// <summary>
    /// Trims. Absent → empty string.
    /// </summary>
    private static string Line(string? v)
        => (v ?? string.Empty).Trim();

    /// <summary>
    /// SpecifyKind relabels without converting: a Local or Unspecified value keeps its clock time
    /// but gains a Z suffix. Example: 2024-01-02 03:04:05 renders as
    /// "2024-01-02T03:04:05.0000000Z".
    /// </summary>
    private static string Iso(DateTime utc)
        => DateTime.SpecifyKind(utc, DateTimeKind.Utc)
                    .ToString("O", CultureInfo.InvariantCulture);
}
