/*
 * Turns a licence token into a LicenseValidationResult through gates checked in order: blank text,
 * unreadable JSON or a missing payload or signature, an untrusted key id, a failed signature, and
 * only then the date window. Each early gate returns a Fail result with just a state, code and
 * reason, so Payload is filled only after the signature has verified. The scope comparison here
 * only fills BusinessScopeMatches and never changes the state.
 */
#nullable enable

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalneRel.Core.Licensing;

/// <summary>
/// Verifies an offline licence token (a <see cref="LicenseEnvelope"/> as JSON): the key id must be
/// trusted and the ECDSA P-256/SHA-256 signature must cover one of the
/// <see cref="LicenseCanonical.Candidates"/>; the dates then give the state. Never throws.
/// </summary>
public static class LicenseValidator
{
    /// <summary>An active licence this close to ValidUntil reads as ExpiringSoon.</summary>
    private static readonly TimeSpan ExpiringSoonWindow = TimeSpan.FromDays(30);

    /// <summary>
    /// Case-insensitive binding lets both "payload" and "Payload" fill the envelope.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static LicenseValidationResult Validate(
        string? text,
        IReadOnlyDictionary<string, byte[]> trustedKeys,
        DateTime nowUtc,
        LicenseScopeExpectation? expect = null)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Fail(LicenseState.Missing, "LICENSE_MISSING", "No licence is installed.");

        LicenseEnvelope? envelope;
        // Any parse exception, and the literal JSON null, leave the envelope null and end in the
        // malformed result below.
        try { envelope = JsonSerializer.Deserialize<LicenseEnvelope>(text, Json); }
        catch (Exception) { envelope = null; }
        if (envelope?.Payload is null || string.IsNullOrWhiteSpace(envelope.Signature))
            return Fail(LicenseState.Invalid, "LICENSE_MALFORMED", "The licence could not be read.");

        if (string.IsNullOrEmpty(envelope.KeyId) || !trustedKeys.TryGetValue(envelope.KeyId, out var spki))
            return Fail(LicenseState.Invalid, "LICENSE_UNKNOWN_KEY", "The licence is signed with a key this build does not trust.");

        var version = VerifiedVersion(envelope, spki);
        if (version == 0)
            return Fail(LicenseState.Invalid, "LICENSE_INVALID_SIGNATURE", "The licence signature is not valid.");

        var p = envelope.Payload;
        var now = ToUtc(nowUtc);
        // Boundaries resolve by arm order: now equal to ValidFrom is not NotYetValid, and now
        // equal to ValidUntil is not Expired but ExpiringSoon, since a zero gap is within the
        // window. ValidUntil 31 days ahead reads Active; 30 days ahead reads ExpiringSoon.
        var (state, code, reason) =
            now < ToUtc(p.ValidFrom) ? (LicenseState.NotYetValid, "LICENSE_NOT_YET_VALID", "The licence is not valid yet.")
            : now > ToUtc(p.ValidUntil) ? (LicenseState.Expired, "LICENSE_EXPIRED", "The licence has expired.")
            : ToUtc(p.ValidUntil) - now <= ExpiringSoonWindow ? (LicenseState.ExpiringSoon, "LICENSE_EXPIRING", "The licence expires soon.")
            : (LicenseState.Active, "LICENSE_VALID", "The licence is valid.");

        // A null expectation leaves BusinessScopeMatches true; Environment is not part of this
        // comparison.
        return new LicenseValidationResult
        {
            State = state,
            Code = code,
            Reason = reason,
            Payload = p,
            BusinessScopeMatches = expect is null || BusinessMatches(p, expect),
            CanonicalVersion = version,
        };
    }

    /// <summary>
    /// Tries each candidate in the order LicenseCanonical.Candidates yields it and returns the
    /// number of the first whose UTF-8 bytes the signature covers. Bad Base64, unreadable key bytes
    /// or any verification error end in 0 instead of an exception.
    /// </summary>
    private static int VerifiedVersion(LicenseEnvelope envelope, byte[] spki)
    {
        try
        {
            var signature = Convert.FromBase64String(envelope.Signature);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            foreach (var (version, canonical) in LicenseCanonical.Candidates(envelope.Payload, envelope.Alg, envelope.KeyId))
            {
                // The signature must be a DER SEQUENCE of r and s, not the fixed-length
                // concatenated form.
                if (ecdsa.VerifyData(Encoding.UTF8.GetBytes(canonical), signature,
                        HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                    return version;
            }
        }
        catch (Exception) { }
        return 0;
    }

    /// <summary>The business, branch and POS the licence names, against the device's (an unset expectation matches).</summary>
    private static bool BusinessMatches(LicensePayload p, LicenseScopeExpectation e) =>
        Same(p.BusinessNui, e.BusinessNui) && Same(p.BranchId, e.BranchId) && Same(p.PosId, e.PosId);

    /// <summary>
    /// A blank or null device value counts as a match; otherwise both sides are trimmed and
    /// compared ignoring case, so " ab " matches "AB".
    /// </summary>
    private static bool Same(string licence, string? device) =>
        string.IsNullOrWhiteSpace(device) || string.Equals(licence.Trim(), device.Trim(), StringComparison.OrdinalIgnoreCase);

    private static LicenseValidationResult Fail(LicenseState state, string code, string reason) =>
        new() { State = state, Code = code, Reason = reason };

    /// <summary>
    /// Unspecified values are taken as already UTC, not converted: 10:00 Unspecified stays 10:00
    /// UTC, while 10:00 Local at UTC+2 becomes 08:00 UTC.
    /// </summary>
    private static DateTime ToUtc(DateTime dt) =>
        dt.Kind == DateTimeKind.Utc ? dt
        : dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime()
        : DateTime.SpecifyKind(dt, DateTimeKind.Utc);
}
