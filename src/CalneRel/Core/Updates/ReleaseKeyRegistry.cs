using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace CalneRel.Core.Updates;

/// <summary>
/// The pinned release-key registry. Detached ECDSA P-256 / SHA-256 signatures are verified
/// against the DER SubjectPublicKeyInfo of a key selected by `key_id`. The set is FIXED at compile time:
/// at most two keys, whose `key_id` and SPKI-DER come from the build's assembly metadata via
/// <see cref="ReleaseKeyLoader"/>. There is NO remote key fetch and NO mutable key store. This class
/// implements <see cref="IReleaseKeyRegistry"/> consumed by the update manager.
///
/// An empty registry refuses every verification, so a build with no key wired, or an envelope naming a
/// key id outside the pinned set, fails CLOSED — never fail-open.
/// </summary>
public sealed class ReleaseKeyRegistry : IReleaseKeyRegistry
{
    /// <summary>Maximum number of pinned keys (an old + new pair for the rotation window).</summary>
    public const int MaxKeys = 2;

    /// <summary>Dotted OID of the only elliptic curve accepted: NIST P-256 / secp256r1.</summary>
    public const string P256Oid = "1.2.840.10045.3.1.7";

    /// <summary>The shared empty registry: no trusted keys, every verification is refused.</summary>
    public static readonly ReleaseKeyRegistry Empty = new(new Dictionary<string, byte[]>(StringComparer.Ordinal));

    /// <summary>
    /// The map is ordinal and never modified after Build, so lookups are exact and case-sensitive.
    /// </summary>
    private readonly Dictionary<string, byte[]> _keys;

    private ReleaseKeyRegistry(Dictionary<string, byte[]> keys)
    {
        _keys = keys;
    }

    /// <summary>True when at least one trust root is wired. When false every signed verification refuses.</summary>
    public bool HasAnyKey => _keys.Count > 0;

    /// <summary>The pinned key ids (for diagnostics only; never a fetch locator). Read-only.</summary>
    public IReadOnlyCollection<string> KeyIds => [.. _keys.Keys];

    /// <summary>
    /// Returns the SubjectPublicKeyInfo DER for exactly <paramref name="keyId"/>. Closed set, exact match,
    /// no default, no "latest", no wildcard — selecting an unknown id returns <c>null</c>, which the
    /// verifier turns into a fail-closed Untrusted.
    /// </summary>
    public byte[]? Find(string keyId)
    {
        // Blank ids return null before lookup, so no blank id can select a key.
        if (string.IsNullOrWhiteSpace(keyId))
        {
            return null;
        }

        return _keys.TryGetValue(keyId, out var der) ? der : null;
    }

    /// <summary>
    /// Build a registry from <paramref name="keyIdToSpkiBase64"/> (each value is the base64 of the DER
    /// SubjectPublicKeyInfo). At most <see cref="MaxKeys"/> keys; every key MUST be well-formed key-id ASCII,
    /// base64 of a DER ECDSA P-256 public key, and the set is compile-time closed. The empty/null map yields
    /// the fail-closed <see cref="Empty"/> registry.
    /// </summary>
    public static ReleaseKeyBuildResult Build(IReadOnlyDictionary<string, string>? keyIdToSpkiBase64)
    {
        if (keyIdToSpkiBase64 is null || keyIdToSpkiBase64.Count == 0)
        {
            return ReleaseKeyBuildResult.Ok(Empty);
        }

        // More than MaxKeys is rejected outright rather than truncated, so no key is silently
        // dropped.
        if (keyIdToSpkiBase64.Count > MaxKeys)
        {
            return ReleaseKeyBuildResult.Fail(ReleaseKeyStatus.TooManyKeys, keyId: null);
        }

        var keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (kid, b64) in keyIdToSpkiBase64)
        {
            // Ids must pass the same check the verifier applies, or a pinned key could never be
            // selected by an envelope.
            if (string.IsNullOrWhiteSpace(kid) || !IsWellFormedKeyId(kid))
            {
                return ReleaseKeyBuildResult.Fail(ReleaseKeyStatus.MalformedKeyId, kid);
            }

            if (string.IsNullOrWhiteSpace(b64))
            {
                return ReleaseKeyBuildResult.Fail(ReleaseKeyStatus.MalformedBase64, kid);
            }

            byte[] der;
            try
            {
                // The value is trimmed before decoding, so surrounding whitespace in build
                // metadata is tolerated.
                der = Convert.FromBase64String(b64.Trim());
            }
            catch (FormatException)
            {
                return ReleaseKeyBuildResult.Fail(ReleaseKeyStatus.MalformedBase64, kid);
            }

            var keyStatus = ValidateP256Spki(der);
            if (keyStatus is not ReleaseKeyStatus.Ok)
            {
                return ReleaseKeyBuildResult.Fail(keyStatus, kid);
            }

            // Keys are only added after validation; any failure returns Empty, never a partly
            // built registry.
            keys[kid] = der;
        }

        return ReleaseKeyBuildResult.Ok(new ReleaseKeyRegistry(keys));
    }

    /// <summary>
    /// A key id is an index into a compile-time-pinned TRUST ROOT — never a fetch locator or a value
    /// interpolated into any path or URL. Only ASCII letters, digits, '-', '_' and '.' are allowed, at
    /// most 64 characters.
    /// </summary>
    public static bool IsWellFormedKeyId(string? keyId)
    {
        // Over 64 chars is refused before the character scan, bounding the work on hostile input.
        if (string.IsNullOrWhiteSpace(keyId) || keyId.Length > 64)
        {
            return false;
        }

        foreach (var c in keyId)
        {
            var wellFormed =
                c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' ||
                c is '-' or '_' or '.';
            if (!wellFormed)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Curve acceptance: the SPKI must be 60–512 bytes, import fully as ECDSA, and select the NIST P-256
    /// curve. Returns the specific failure so a wrong curve stays distinguishable from an unparseable key.
    /// </summary>
    private static ReleaseKeyStatus ValidateP256Spki(byte[] der)
    {
        // A P-256 SPKI is 91 bytes uncompressed; the 60–512 window only screens out obvious
        // non-keys before import.
        var imported = der.Length >= 60 && der.Length <= 512;

        try
        {
            if (!imported)
            {
                return ReleaseKeyStatus.InvalidSpki;
            }

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(der, out var bytesRead);
            // Trailing bytes after a valid SPKI are refused, so the stored DER is exactly one key
            // and nothing else.
            if (bytesRead != der.Length)
            {
                return ReleaseKeyStatus.InvalidSpki;
            }

            // The exported curve OID is matched by its dotted value or its friendly name
            // (e.g. "nistP256"); any other curve is refused.
            var parameters = ecdsa.ExportParameters(includePrivateParameters: false);
            var curve = parameters.Curve;
            // Matching the OID or either friendly name lets the check hold across platform crypto
            // back-ends that label the curve differently.
            return curve.Oid.Value == P256Oid ||
                   string.Equals(curve.Oid.FriendlyName, "nistP256", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(curve.Oid.FriendlyName, "ECDSA_P256", StringComparison.OrdinalIgnoreCase)
                ? ReleaseKeyStatus.Ok
                : ReleaseKeyStatus.CurveNotAccepted;
        }
        catch (CryptographicException)
        {
            return ReleaseKeyStatus.InvalidSpki;
        }
    }
}

/// <summary>Closed set of <see cref="ReleaseKeyRegistry.Build"/> rejection reasons.</summary>
public enum ReleaseKeyStatus
{
    /// <summary>All supplied keys are well-formed P-256 registry members.</summary>
    Ok = 0,

    /// <summary>More keys were supplied than the two-key rotation limit allows.</summary>
    TooManyKeys,

    /// <summary>A supplied key id was null, empty, malformed, half-specified or duplicated.</summary>
    MalformedKeyId,

    /// <summary>A supplied key payload was empty or not valid base64.</summary>
    MalformedBase64,

    /// <summary>A supplied public key did not select a NIST P-256 (secp256r1) curve.</summary>
    CurveNotAccepted,

    /// <summary>A supplied key payload was not a parseable SubjectPublicKeyInfo document.</summary>
    InvalidSpki,
}

/// <summary>Outcome of <see cref="ReleaseKeyRegistry.Build"/>: a wired registry, or the rejection reason.</summary>
public sealed record ReleaseKeyBuildResult
{
    /// <summary>Result status.</summary>
    public required ReleaseKeyStatus Status { get; init; }

    /// <summary>The built registry; the fail-closed <see cref="ReleaseKeyRegistry.Empty"/> on failure.</summary>
    public required IReleaseKeyRegistry Registry { get; init; }

    /// <summary>The offending key id (when the failure is per-key); otherwise null.</summary>
    public string? OffendingKeyId { get; init; }

    /// <summary>True when the supplied set was fully valid.</summary>
    public bool IsValid => Status == ReleaseKeyStatus.Ok;

    /// <summary>Successful build constructor.</summary>
    public static ReleaseKeyBuildResult Ok(IReleaseKeyRegistry registry)
        => new() { Status = ReleaseKeyStatus.Ok, Registry = registry };

    /// <summary>Failed build constructor; the registry is always the fail-closed <see cref="ReleaseKeyRegistry.Empty"/>.</summary>
    public static ReleaseKeyBuildResult Fail(ReleaseKeyStatus status, string? keyId)
        => new() { Status = status, Registry = ReleaseKeyRegistry.Empty, OffendingKeyId = keyId };
}
