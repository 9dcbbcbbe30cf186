/*
 * Builds the signed grant string for a support bundle upload. UploadGrant runs Validate and throws
 * on the first failing field. It then joins the envelope tag, installation id, nonce, UTC instant,
 * lowercase SHA-256 hex and decimal byte size with U+001F. Nonce and instant formatting come from
 * ControlCanonical, so both envelopes share one format. Unlike the check-in path there is no
 * normalizing step, so callers must pass facts that are already clean.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CalneRel.Core.Control;

/// <summary>
/// Signed facts for an explicit support bundle upload.
/// </summary>
public sealed record SupportUploadFacts
{
    public required string InstallationId { get; init; }
    public required string Nonce { get; init; }
    public required DateTime SignedAtUtc { get; init; }
    public required string BundleSha256 { get; init; }
    public required long BundleSizeBytes { get; init; }
}

/// <summary>
/// Canonical support-upload grant, byte-compatible with the control service.
/// </summary>
public static class SupportCanonical
{
    private const char Sep = '\u001F';
    public const string Envelope = "planet.control.supportupload.v1";
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes; Validate treats both size bounds as inclusive.
    /// </summary>
    public const long BundleMaxBytes = 5 * 1024 * 1024;
    public const long BundleMinBytes = 512;

    /// <summary>
    /// The 18-byte nonce base64url-encodes to 24 characters with no padding, inside the 22..64
    /// range that Validate demands.
    /// </summary>
    public static string NewNonce() => ControlCanonical.NewNonce();

    public static string Instant(DateTime utc) => ControlCanonical.Instant(utc);

    public static string UploadGrant(SupportUploadFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        string? err = Validate(facts);
        if (err is not null)
        {
            throw new ArgumentException("support upload facts are not canonical: " + err, nameof(facts));
        }

        var sb = new StringBuilder(160);
        sb.Append(Envelope).Append(Sep);
        sb.Append(facts.InstallationId).Append(Sep);
        sb.Append(facts.Nonce).Append(Sep);
        sb.Append(Instant(facts.SignedAtUtc)).Append(Sep);
        sb.Append(facts.BundleSha256).Append(Sep);
        // Invariant culture keeps the size as plain digits with no group separators, e.g. 1048576,
        // whatever the thread culture.
        sb.Append(facts.BundleSizeBytes.ToString(CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    public static string? Validate(SupportUploadFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        if (!IsOpaqueId(facts.InstallationId, ControlCanonical.InstallationIdMin, ControlCanonical.InstallationIdMax))
        {
            return "installation_id";
        }
        if (!IsOpaqueId(facts.Nonce, ControlCanonical.NonceMin, ControlCanonical.NonceMax))
        {
            return "nonce";
        }
        // Only the Kind is checked, not the value: a Local or Unspecified DateTime fails here even
        // though Instant would relabel it as UTC.
        if (facts.SignedAtUtc.Kind != DateTimeKind.Utc)
        {
            return "signed_at must be UTC";
        }
        // Uppercase hex fails, so a digest must be lower-cased before the grant is built.
        if (!IsLowerHex64(facts.BundleSha256))
        {
            return "bundle_sha256";
        }
        if (facts.BundleSizeBytes < BundleMinBytes || facts.BundleSizeBytes > BundleMaxBytes)
        {
            return "bundle_size_bytes";
        }
        return null;
    }

    private static bool IsOpaqueId(string? value, int min, int max)
    {
        if (value is null || value.Length < min || value.Length > max)
        {
            return false;
        }
        foreach (char c in value)
        {
            bool ok = (c >= 'A' && c <= 'Z')
                      || (c >= 'a' && c <= 'z')
                      || (c >= '0' && c <= '9')
                      || c == '_' || c == '-';
            if (!ok)
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsLowerHex64(string? value)
    {
        if (value is null || value.Length != 64)
        {
            return false;
        }
        foreach (char c in value)
        {
            bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
            if (!ok)
            {
                return false;
            }
        }
        return true;
    }
}
