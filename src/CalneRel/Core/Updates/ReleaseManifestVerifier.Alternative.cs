/*
 * Turns the raw bytes of a signed update envelope into either a trusted release manifest or a
 * coded refusal. Verify checks the size and parses the three-field envelope. It then decodes the
 * base64 payload and DER signature, finds the key id in the registry and verifies the signature
 * with ECDSA over SHA-256. Only after that does ParsePayload read the payload JSON, check its
 * schema and exact key set, and validate each typed field before building the payload record.
 * JSON, base64 and provider exceptions are caught and become Malformed or Untrusted results with
 * fixed codes.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalneRel.Core.Updates;

/// <summary>
/// Verifies a signed release manifest: envelope → key lookup → ECDSA P-256 → payload schema → field rules.
/// The only way to a trusted result is a signature that checks out under a known key.
///
/// Error codes name what went wrong without saying what was in the file.
///
/// Parsing: three fields in the envelope and fourteen in the payload, all known, so unknown fields
/// refuse rather than being skipped. Numbers are read as numbers and strings as strings: a coercing
/// parse would accept a payload that a tampered feed shaped to get past it.
/// </summary>
public static class ReleaseManifestVerifier
{
    /// <summary>
    /// The envelope holds the payload as base64, which grows it by a third: a 32 KiB payload
    /// becomes about 43.7 KB of text, so this limit leaves room for it plus the key id and
    /// signature.
    /// </summary>
    public const int MaxEnvelopeBytes = 64 * 1024;

    /// <summary>
    /// A manifest is a few hundred bytes; a large payload is refused before it is parsed.
    /// </summary>
    public const int MaxPayloadBytes = 32 * 1024;

    /// <summary>
    /// Signatures shorter than this are refused with update.malformed_base64 before the key
    /// registry is consulted.
    /// </summary>
    public const int MinSignatureBytes = 64;

    /// <summary>
    /// A real ECDSA P-256 DER signature is usually 70-72 bytes. A signature outside these bounds
    /// is refused with its own code before it reaches the crypto provider.
    /// </summary>
    public const int MaxSignatureBytes = 80;

    /// <summary>
    /// Any other schema number yields update.unsupported_schema rather than the generic payload
    /// code.
    /// </summary>
    public const int SupportedSchema = 2;

    /// <summary>
    /// Compared by ordinal, case-sensitive match in HasExactKeys, so "Key_Id" counts as an unknown
    /// field.
    /// </summary>
    private static readonly string[] EnvelopeKeys = { "key_id", "payload_b64", "signature_der_b64" };

    /// <summary>
    /// All fourteen names must appear and nothing else may. Each one is also read by a getter in
    /// ParsePayload, so a name missing from the JSON is refused there even if a duplicate made the
    /// count match.
    /// </summary>
    private static readonly string[] PayloadKeys =
    {
        "schema", "app_id", "platform", "channel", "version_display", "build_number",
        "published_at_utc", "artifact_url", "artifact_sha256", "artifact_size_bytes",
        "minimum_supported_version", "mandatory_reason", "release_notes_sq", "release_notes_en",
    };

    /// <summary>
    /// The arguments are checked in order: a null registry or policy throws, while a null or empty
    /// envelope returns a result. Each later stage runs only if the one before it passed, and the
    /// returned result carries the key id that verified the signature.
    /// </summary>
    public static ReleaseManifestResult Verify(
        byte[] envelopeUtf8, IReleaseKeyRegistry keys, IArtifactUrlPolicy artifactPolicy)
    {
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(artifactPolicy);

        if (envelopeUtf8 is null || envelopeUtf8.Length == 0)
        {
            return ReleaseManifestResult.Malformed("update.malformed_envelope");
        }
        if (envelopeUtf8.Length > MaxEnvelopeBytes)
        {
            return ReleaseManifestResult.Malformed("update.too_large");
        }

        string keyId, payloadB64, signatureB64;
        try
        {
            // Nesting deeper than four levels makes Parse throw JsonException, which is caught
            // below as a malformed envelope.
            using var doc = JsonDocument.Parse(envelopeUtf8,
                new JsonDocumentOptions { MaxDepth = 4 });
            var root = doc.RootElement;
            // Each of the three values must be a JSON string with at least one character; a
            // number, null or empty string for any of them fails here.
            if (root.ValueKind != JsonValueKind.Object ||
                !HasExactKeys(root, EnvelopeKeys) ||
                !TryGetString(root, "key_id", out keyId) ||
                !TryGetString(root, "payload_b64", out payloadB64) ||
                !TryGetString(root, "signature_der_b64", out signatureB64))
            {
                return ReleaseManifestResult.Malformed("update.malformed_envelope");
            }
        }
        catch (JsonException)
        {
            return ReleaseManifestResult.Malformed("update.malformed_envelope");
        }

        if (!ReleaseKeyRegistry.IsWellFormedKeyId(keyId))
        {
            return ReleaseManifestResult.Malformed("update.malformed_envelope");
        }

        byte[] payloadBytes, signature;
        try
        {
            // Both fields are decoded before either length is checked, so bad base64 in either one
            // gives the same code.
            payloadBytes = Convert.FromBase64String(payloadB64);
            signature = Convert.FromBase64String(signatureB64);
        }
        catch (FormatException)
        {
            return ReleaseManifestResult.Malformed("update.malformed_base64");
        }

        if (payloadBytes.Length == 0)
        {
            return ReleaseManifestResult.Malformed("update.malformed_base64");
        }
        if (payloadBytes.Length > MaxPayloadBytes)
        {
            return ReleaseManifestResult.Malformed("update.too_large");
        }
        // Example: a 72-byte DER signature passes, while a 64-byte raw r||s signature passes this
        // check but fails DER verification below.
        if (signature.Length is < MinSignatureBytes or > MaxSignatureBytes)
        {
            return ReleaseManifestResult.Malformed("update.malformed_base64");
        }

        // Only now is the key consulted: the registry is not reached by an envelope that was
        // already malformed.
        var subjectPublicKeyInfo = keys.Find(keyId);
        if (subjectPublicKeyInfo is null)
        {
            return ReleaseManifestResult.Untrusted("update.unknown_key_id");
        }

        bool signatureValid;
        try
        {
            using var ecdsa = ECDsa.Create();
            // A stored key the provider cannot import throws CryptographicException, which is
            // reported the same way as a bad signature.
            ecdsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
            signatureValid = ecdsa.VerifyData(payloadBytes, signature,
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            signatureValid = false;
        }
        if (!signatureValid)
        {
            // The provider's exception text is never read or shown. A forged signature and a
            // provider that could not evaluate it are one answer: this file is not trusted.
            return ReleaseManifestResult.Untrusted("update.bad_signature");
        }

        return ParsePayload(payloadBytes, artifactPolicy, keyId);
    }

    /// <summary>
    /// This runs only on bytes whose signature has already been verified, so its refusals mean the
    /// signed content itself breaks the format rules.
    /// </summary>
    private static ReleaseManifestResult ParsePayload(
        byte[] payloadBytes, IArtifactUrlPolicy artifactPolicy, string keyId)
    {
        JsonDocument doc;
        JsonElement root;
        try
        {
            // The document is parsed outside the using block so that a parse failure can return
            // before there is anything to dispose.
            doc = JsonDocument.Parse(payloadBytes,
                new JsonDocumentOptions { MaxDepth = 8 });
            root = doc.RootElement;
        }
        catch (JsonException)
        {
            return ReleaseManifestResult.Malformed("update.malformed_payload");
        }

        using (doc)
        {
            if (root.ValueKind != JsonValueKind.Object)
            {
                return ReleaseManifestResult.Malformed("update.malformed_payload");
            }

            // The schema is read before the key set is compared, so a manifest in another schema
            // with different fields reports update.unsupported_schema instead of
            // update.malformed_payload.
            if (!TryGetInt(root, "schema", out var schema))
            {
                return ReleaseManifestResult.Malformed("update.malformed_payload");
            }
            if (schema != SupportedSchema)
            {
                return ReleaseManifestResult.Malformed("update.unsupported_schema");
            }
            if (!HasExactKeys(root, PayloadKeys))
            {
                return ReleaseManifestResult.Malformed("update.malformed_payload");
            }

            // Bounds enforced on the verified payload: a tampered feed is attacker-controlled
            // with respect to length.
            if (!TryGetBounded(root, "app_id", 1, 64, out var appId) ||
                !TryGetBounded(root, "platform", 1, 16, out var platform) ||
                !TryGetBounded(root, "channel", 1, 16, out var channel) ||
                !TryGetBounded(root, "version_display", 1, 32, out var versionText) ||
                !TryGetBounded(root, "artifact_url", 1, 512, out var artifactUrl) ||
                !TryGetBounded(root, "artifact_sha256", 64, 64, out var artifactSha256) ||
                !TryGetBounded(root, "published_at_utc", 1, 40, out var publishedText))
            {
                return ReleaseManifestResult.Malformed("update.malformed_payload");
            }

            // A number given as "80" is a string, and a number with a fraction is refused rather
            // than coerced.
            if (!TryGetLong(root, "build_number", out var buildNumber) ||
                !TryGetLong(root, "artifact_size_bytes", out var artifactSizeBytes))
            {
                return ReleaseManifestResult.Malformed("update.malformed_payload");
            }

            if (!TryGetNullableBounded(root, "minimum_supported_version", 32, out var minimumVersionText) ||
                !TryGetNullableBounded(root, "mandatory_reason", 64, out var mandatoryReason) ||
                !TryGetNotes(root, "release_notes_sq", out var notesSq) ||
                !TryGetNotes(root, "release_notes_en", out var notesEn))
            {
                return ReleaseManifestResult.Malformed("update.malformed_payload");
            }

            // Version.TryParse needs two to four numeric parts, so "2.4.1" parses but "2" or
            // "v2.4" is refused.
            if (!Version.TryParse(versionText, out var version))
            {
                return ReleaseManifestResult.Malformed("update.invalid_payload_field");
            }

            Version? minimumSupportedVersion = null;
            if (minimumVersionText is not null && !Version.TryParse(minimumVersionText, out minimumSupportedVersion))
            {
                return ReleaseManifestResult.Malformed("update.invalid_payload_field");
            }

            // Zero and negative values are both refused, so a size of 0 never reaches the
            // manifest.
            if (buildNumber <= 0 || artifactSizeBytes <= 0)
            {
                return ReleaseManifestResult.Malformed("update.invalid_payload_field");
            }
            if (!IsLowerHexSha256(artifactSha256))
            {
                return ReleaseManifestResult.Malformed("update.invalid_payload_field");
            }
            // A timestamp with no offset is taken as UTC; one with an offset, such as +02:00, is
            // shifted to UTC.
            if (!DateTime.TryParse(publishedText,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var publishedUtc))
            {
                return ReleaseManifestResult.Malformed("update.invalid_payload_field");
            }
            // The URL is checked last, after all other fields are valid, and the decision rests
            // entirely on the injected policy.
            if (!artifactPolicy.IsAcceptable(artifactUrl))
            {
                return ReleaseManifestResult.Malformed("update.untrusted_artifact_url");
            }

            var manifest = new ReleaseManifestPayload
            {
                Schema = schema,
                AppId = appId,
                Platform = platform,
                Channel = channel,
                VersionDisplay = version,
                BuildNumber = buildNumber,
                PublishedAtUtc = DateTime.SpecifyKind(publishedUtc, DateTimeKind.Utc),
                ArtifactUrl = artifactUrl,
                ArtifactSha256 = artifactSha256,
                ArtifactSizeBytes = artifactSizeBytes,
                MinimumSupportedVersion = minimumSupportedVersion,
                MandatoryReason = mandatoryReason,
                ReleaseNotesSq = notesSq,
                ReleaseNotesEn = notesEn,
            };

            return ReleaseManifestResult.Trusted(manifest, keyId);
        }
    }

    /// <summary>
    /// Counting only works together with the membership test. Example: three distinct envelope
    /// names give count 3 and pass, while a fourth field fails the membership test and a duplicated
    /// key_id pushes the count to 4.
    /// </summary>
    private static bool HasExactKeys(JsonElement obj, string[] expected)
    {
        int count = 0;
        foreach (var prop in obj.EnumerateObject())
        {
            if (!expected.Contains(prop.Name, StringComparer.Ordinal)) return false;
            count++;
        }
        return count == expected.Length;
    }

    private static bool TryGetString(JsonElement obj, string name, out string value)
    {
        value = string.Empty;
        if (!obj.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String) return false;
        // A string that is present but empty counts as absent, so every caller gets at least one
        // character on success.
        value = el.GetString() ?? string.Empty;
        return value.Length > 0;
    }

    private static bool TryGetBounded(JsonElement obj, string name, int min, int max, out string value)
    {
        if (!TryGetString(obj, name, out value)) return false;
        return value.Length >= min && value.Length <= max;
    }

    /// <summary>
    /// The property must exist: an explicit null is accepted as no value, but a missing name fails.
    /// </summary>
    private static bool TryGetNullableBounded(JsonElement obj, string name, int max, out string? value)
    {
        value = null;
        if (!obj.TryGetProperty(name, out var el)) return false;
        if (el.ValueKind == JsonValueKind.Null) return true;
        if (el.ValueKind != JsonValueKind.String) return false;
        var text = el.GetString() ?? string.Empty;
        if (text.Length == 0 || text.Length > max) return false;
        value = text;
        return true;
    }

    private static bool TryGetNotes(JsonElement obj, string name, out string? value)
    {
        value = string.Empty;
        if (!obj.TryGetProperty(name, out var el)) return false;
        if (el.ValueKind == JsonValueKind.Null) return true;
        if (el.ValueKind != JsonValueKind.String) return false;
        value = el.GetString() ?? string.Empty;
        // The 8192 limit is in encoded bytes, so a note made only of a two-byte letter such as "ë"
        // may hold 4096 of them.
        return Encoding.UTF8.GetByteCount(value) <= 8192;
    }

    private static bool TryGetInt(JsonElement obj, string name, out int value)
    {
        value = 0;
        // The value must be a JSON number token and must fit the target type, so "2" in quotes or
        // a value beyond the int range fails.
        return obj.TryGetProperty(name, out var el)
               && el.ValueKind == JsonValueKind.Number
               && el.TryGetInt32(out value);
    }

    private static bool TryGetLong(JsonElement obj, string name, out long value)
    {
        value = 0;
        return obj.TryGetProperty(name, out var el)
               && el.ValueKind == JsonValueKind.Number
               && el.TryGetInt64(out value);
    }

    private static bool TryGetBool(JsonElement obj, string name, out bool value)
    {
        value = false;
        if (!obj.TryGetProperty(name, out var el)) return false;
        if (el.ValueKind == JsonValueKind.True) { value = true; return true; }
        if (el.ValueKind == JsonValueKind.False) { value = false; return true; }
        return false;
    }

    /// <summary>
    /// Example: a 64-character digest containing "A" is refused, because only 0-9 and a-f are
    /// accepted and the length must be exactly 64.
    /// </summary>
    public static bool IsLowerHexSha256(string? value)
    {
        if (value is null || value.Length != 64) return false;
        foreach (char c in value)
        {
            bool lowerDigit = c is >= '0' and <= '9';
            bool lowerHex = c is >= 'a' and <= 'f';
            if (!lowerDigit && !lowerHex) return false;
        }
        return true;
    }
}
