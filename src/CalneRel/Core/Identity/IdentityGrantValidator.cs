/*
 * Validates a grant token in a fixed order. It splits and decodes the token, parses the claims and
 * checks the algorithm and trusted key id. It then verifies the signature over the canonical grant
 * and compares the claims with the expectation. Each failure yields one error code. Once claims
 * parse, the result also carries the key id, and only a full pass carries the claims.
 */
using System.Security.Cryptography;
using System.Text;

namespace CalneRel.Core.Identity;

/// <summary>What <see cref="IdentityGrantValidator.Validate"/> found.</summary>
public sealed class IdentityGrantValidationResult
{
    public bool IsValid { get; init; }
    public string? ErrorCode { get; init; }
    public string? Kid { get; init; }
    public IdentityGrantClaims? Claims { get; init; }
}

/// <summary>
/// Checks a grant the identity service returned. The grant string is
/// <c>base64url(CompactJson) "." base64url(signature)</c>: the transport payload of
/// <see cref="IdentityCanonical.CompactJson"/> and an ECDSA P-256/SHA-256 DER signature over
/// <see cref="IdentityCanonical.Grant"/> by a key in <see cref="IdentitySigningKeys.Trusted"/>.
/// Then purpose, installation, account and username (when expected), expiry and replay.
/// </summary>
public static class IdentityGrantValidator
{
    public static IdentityGrantValidationResult Validate(string? token, IdentityGrantExpectation expect)
    {
        // The split has no limit, so a token with no dot or more than one fails here.
        var parts = (token ?? "").Trim().Split('.');
        if (parts.Length != 2) return Fail("identity.invalid_grant");
        var payload = FromBase64Url(parts[0]);
        var signature = FromBase64Url(parts[1]);
        // A payload that fails to decode skips parsing, and either null gives the same
        // invalid_grant code.
        var claims = payload is null ? null : IdentityCanonical.ParseCompactJson(Encoding.UTF8.GetString(payload));
        if (claims is null || signature is null) return Fail("identity.invalid_grant");

        // Only ES256 with a registered key id goes on, so while no key is registered every grant
        // fails here.
        if (claims.Alg != "ES256" || !IdentitySigningKeys.Trusted.TryGetValue(claims.Kid, out var spki))
            return Fail("identity.invalid_grant", claims.Kid);
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(spki, out _);
            // The signature is checked over the canonical form rebuilt from the parsed claims, not
            // over the received payload bytes, and in DER encoding.
            if (!key.VerifyData(IdentityCanonical.Utf8(IdentityCanonical.Grant(claims)), signature,
                    HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return Fail("identity.invalid_grant", claims.Kid);
        }
        catch (CryptographicException)
        {
            return Fail("identity.invalid_grant", claims.Kid);
        }

        // The ?? chain stops at the first failing check in this order, so a grant that is both
        // expired and consumed reports identity.expired_grant. Expiry is exclusive: at exactly
        // ExpiresAtUtc the grant is already expired.
        var code = IdentityGrantPurposePolicy.Reject(claims.Purpose, expect.ExpectedPurpose)
            ?? (claims.PlanetInstallationId != expect.ExpectedInstallationId ? "identity.wrong_installation" : null)
            ?? (expect.ExpectedAccountId is { } account && claims.PlanetAccountId != account ? "identity.wrong_account" : null)
            ?? (expect.ExpectedLocalUsername is { } user && claims.LocalUsername != user ? "identity.wrong_user" : null)
            ?? (DateTime.SpecifyKind(expect.UtcNow, DateTimeKind.Utc) >= claims.ExpiresAtUtc ? "identity.expired_grant" : null)
            ?? (expect.AlreadyConsumed ? "identity.replay_grant" : null);
        return code is null
            ? new IdentityGrantValidationResult { IsValid = true, Kid = claims.Kid, Claims = claims }
            : Fail(code, claims.Kid);
    }

    private static IdentityGrantValidationResult Fail(string code, string? kid = null) => new() { ErrorCode = code, Kid = kid };

    private static byte[]? FromBase64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four; a 22-character segment gets two '=' signs, since (4 - 22 %
        // 4) % 4 = 2.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        // Bad characters or an impossible length give null instead of an exception.
        try { return Convert.FromBase64String(s); }
        catch (FormatException) { return null; }
    }
}
