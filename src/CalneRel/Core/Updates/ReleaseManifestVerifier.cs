/*
 * Authenticates a signed release-manifest envelope and turns its payload into a typed manifest,
 * returning a result built through its Trusted, Untrusted or Malformed factories with a reason
 * code. Verify runs the cheap checks first: size, exact envelope shape, key-id syntax, base64 and
 * length bounds. It then looks the key id up in the supplied registry and checks an ECDSA SHA-256
 * signature over the decoded payload bytes. Only after the signature verifies does ParsePayload
 * read the payload JSON, enforce schema, exact field set, per-field bounds and formats, and
 * finally ask the URL policy about the artifact URL. Each private TryGet helper returns false for
 * a missing property or a wrong JSON kind, and the caller maps that false to a reason code.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalneRel.Core.Updates;

/// <summary>
/// Pure parser/verifier for the signed release-manifest envelope and payload.
///
/// Source authentication resides entirely in <see cref="ReleaseManifestVerifier"/>, run
/// BEFORE any file move or helper invocation. The envelope is canonical JSON over exactly three keys:
///   { "key_id": string, "payload_b64": base64, "signature_der_b64": base64 }
/// `payload_b64` is the RAW UTF-8 JSON bytes of the ReleaseManifest payload (those exact bytes are what
/// is signed — no re-serialisation).
/// </summary>
public static class ReleaseManifestVerifier
{
    /// <summary>Envelope OUTER size ceiling, checked pre-parse.</summary>
    public const int MaxEnvelopeBytes = 64 * 1024;

    /// <summary>Decoded <c>payload_b64</c> ceiling.</summary>
    public const int MaxPayloadBytes = 32 * 1024;

    /// <summary>DER ECDSA P-256 signature length bounds.</summary>
    public const int MinSignatureBytes = 64;
    /// <summary>
    /// A DER signature outside 64 to 80 bytes is rejected as update.malformed_base64 before any key
    /// lookup or crypto runs.
    /// </summary>
    public const int MaxSignatureBytes = 80;

    /// <summary>The only payload schema this build accepts.</summary>
    public const int SupportedSchema = 2;

    /// <summary>
    /// HasExactKeys rejects any other property name and requires all three, so a new envelope field
    /// must be added here before any envelope carrying it can pass.
    /// </summary>
    private static readonly string[] EnvelopeKeys = { "key_id", "payload_b64", "signature_der_b64" };

    /// <summary>
    /// Every listed field must be present, nullable ones as explicit JSON null, and no other name
    /// may appear; a field read in ParsePayload but missing from this list would make every payload
    /// fail the exact-set check.
    /// </summary>
    private static readonly string[] PayloadKeys =
    {
        "schema", "app_id", "platform", "channel", "version_display", "build_number",
        "published_at_utc", "artifact_url", "artifact_sha256", "artifact_size_bytes",
        "minimum_supported_version", "mandatory_reason", "release_notes_sq", "release_notes_en"
    };

    /// <summary>
    /// Verifies the envelope end-to-end and parses the signed payload, fail-CLOSED on anything
    /// uncertain. No file movement and no helper involvement occurs here.
    /// </summary>
    /// <param name="envelopeUtf8">Raw UTF-8 bytes of the whole signed envelope (pre-parse, no BOM).</param>
    /// <param name="keys">Compile-time pinned release-key registry.</param>
    /// <param name="artifactPolicy">Host-origin policy the payload <c>artifact_url</c> must satisfy.</param>
    public static ReleaseManifestResult Verify(
        byte[] envelopeUtf8,
        IReleaseKeyRegistry keys,
        IArtifactUrlPolicy artifactPolicy)
    {
        // A null registry or policy throws, while bad envelope bytes come back as a Malformed
        // result instead.
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(artifactPolicy);

        if (envelopeUtf8 is null || envelopeUtf8.Length == 0)
        {
            return ReleaseManifestResult.Malformed("update.malformed_envelope");
        }

        // The ceiling applies before parsing, so oversized input never reaches the JSON parser;
        // 65,536 bytes leaves room for a full 32,768-byte payload, whose base64 form is about
        // 43,692 characters.
        if (envelopeUtf8.Length > MaxEnvelopeBytes)
        {
            return ReleaseManifestResult.Malformed("update.too_large");
        }

        string keyId;
        string payloadB64;
        string signatureB64;
        try
        {
            // The envelope is one flat object, so depth 4 is ample; deeper nesting makes Parse
            // throw a JsonException, which the catch below maps to a malformed envelope.
            using var doc = JsonDocument.Parse(envelopeUtf8, new JsonDocumentOptions { MaxDepth = 4 });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return ReleaseManifestResult.Malformed("update.malformed_envelope");
            }

            if (!HasExactKeys(root, EnvelopeKeys))
            {
                return ReleaseManifestResult.Malformed("update.malformed_envelope");
            }

            // TryGetString also refuses empty strings, so "key_id": "" fails here rather than at
            // the key-id syntax check.
            if (!TryGetString(root, "key_id", out keyId) ||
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

        // Same rule the registry applied when it was built: ASCII letters, digits, '-', '_' or
        // '.', at most 64 characters; a badly formed id counts as a malformed envelope, not an
        // unknown key.
        if (!ReleaseKeyRegistry.IsWellFormedKeyId(keyId))
        {
            return ReleaseManifestResult.Malformed("update.malformed_envelope");
        }

        byte[] payloadBytes;
        byte[] signatureDer;
        try
        {
            // FromBase64String throws FormatException on bad characters or padding; both fields
            // share one reason code, so the caller cannot tell which failed.
            payloadBytes = Convert.FromBase64String(payloadB64);
            signatureDer = Convert.FromBase64String(signatureB64);
        }
        catch (FormatException)
        {
            return ReleaseManifestResult.Malformed("update.malformed_base64");
        }

        // Whitespace-only base64 such as " " passes the non-empty string check but decodes to zero
        // bytes, and is caught here.
        if (payloadBytes.Length == 0)
        {
            return ReleaseManifestResult.Malformed("update.malformed_base64");
        }

        // This limit is on decoded bytes, independent of the envelope ceiling checked earlier.
        if (payloadBytes.Length > MaxPayloadBytes)
        {
            return ReleaseManifestResult.Malformed("update.too_large");
        }

        if (signatureDer.Length < MinSignatureBytes || signatureDer.Length > MaxSignatureBytes)
        {
            return ReleaseManifestResult.Malformed("update.malformed_base64");
        }

        // key_id is an index into a compile-time-pinned TRUST ROOT, never a fetch locator; an envelope
        // naming an unknown key id is rejected before any crypto, so one helper build verifies exactly
        // the release-key generations it was built for.
        var publicKeyDer = keys.Find(keyId);
        if (publicKeyDer is null)
        {
            return ReleaseManifestResult.Untrusted("update.unknown_key_id");
        }

        bool signatureOk;
        try
        {
            using var ecdsa = ECDsa.Create();
            // The key bytes come from the registry, which accepted only complete P-256 SPKI
            // documents; any CryptographicException from import or verify leaves signatureOk
            // false, so both paths yield update.bad_signature.
            ecdsa.ImportSubjectPublicKeyInfo(publicKeyDer, out _);
            // The signature covers the exact decoded payload bytes with SHA-256 and is read as a
            // DER SEQUENCE of r and s, not the fixed-width r||s layout that VerifyData assumes by
            // default.
            signatureOk = ecdsa.VerifyData(
                payloadBytes,
                signatureDer,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            signatureOk = false;
        }

        if (!signatureOk)
        {
            return ReleaseManifestResult.Untrusted("update.bad_signature");
        }

        // The key id is passed on so the trusted result records which pinned key verified the
        // payload.
        return ParsePayload(payloadBytes, artifactPolicy, keyId);
    }

    private static ReleaseManifestResult ParsePayload(
        byte[] payloadBytes,
        IArtifactUrlPolicy artifactPolicy,
        string keyId)
    {
        // The document is declared outside the try so only the parse is caught; disposal is handed
        // to the using block below, and a failed parse leaves nothing to dispose.
        JsonDocument doc;
        JsonElement root;
        try
        {
            doc = JsonDocument.Parse(payloadBytes, new JsonDocumentOptions { MaxDepth = 8 });
            root = doc.RootElement;
        }
        catch (JsonException)
        {
            return ReleaseManifestResult.Malformed("update.malformed_payload");
        }

        // The document stays alive while its element tree is read.
        using (doc)
        {
            if (root.ValueKind != JsonValueKind.Object)
            {
                return ReleaseManifestResult.Malformed("update.malformed_payload");
            }

            // Schema is checked BEFORE the full shape: a future schema with extra fields must surface
            // as an unsupported-schema diagnostic, not a malformed-field failure.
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

            // Bounds are UTF-16 character counts; artifact_sha256 must be exactly 64 characters
            // here, and its hex form is checked further down.
            if (!TryGetBounded(root, "app_id", 1, 64, out var appId) ||
                !TryGetBounded(root, "platform", 1, 16, out var platform) ||
                !TryGetBounded(root, "channel", 1, 16, out var channel) ||
                !TryGetBounded(root, "version_display", 1, 32, out var versionDisplay) ||
                !TryGetBounded(root, "artifact_url", 1, 512, out var artifactUrl) ||
                !TryGetBounded(root, "artifact_sha256", 64, 64, out var artifactSha256) ||
                !TryGetBounded(root, "published_at_utc", 1, 40, out var publishedAtUtc))
            {
                return ReleaseManifestResult.Malformed("update.malformed_payload");
            }

            // TryGetInt64 fails for values that do not fit in a long, such as 1.5 or a number
            // beyond the long range, so these become malformed_payload.
            if (!TryGetLong(root, "build_number", out var buildNumber) ||
                !TryGetLong(root, "artifact_size_bytes", out var artifactSizeBytes))
            {
                return ReleaseManifestResult.Malformed("update.malformed_payload");
            }

            // Nullable fields must still be present; JSON null yields null (empty text for notes),
            // and an empty string is refused for the two bounded fields.
            if (!TryGetNullableBounded(root, "minimum_supported_version", 32, out var minimumSupportedVersionText) ||
                !TryGetNullableBounded(root, "mandatory_reason", 64, out var mandatoryReason) ||
                !TryGetNotes(root, "release_notes_sq", out var releaseNotesSq) ||
                !TryGetNotes(root, "release_notes_en", out var releaseNotesEn))
            {
                return ReleaseManifestResult.Malformed("update.malformed_payload");
            }

            // Version.TryParse needs two to four numeric parts: "2.3.1" parses, while "2" or
            // "v2.3" fails with invalid_payload_field rather than malformed_payload.
            if (!Version.TryParse(versionDisplay, out var versionDisplayParsed))
            {
                return ReleaseManifestResult.Malformed("update.invalid_payload_field");
            }

            Version? minimumSupportedVersion = null;
            if (minimumSupportedVersionText is not null)
            {
                if (!Version.TryParse(minimumSupportedVersionText, out var minVersion))
                {
                    return ReleaseManifestResult.Malformed("update.invalid_payload_field");
                }

                minimumSupportedVersion = minVersion;
            }

            // Zero is refused too, so a build number of 0 or an artifact of 0 bytes fails.
            if (buildNumber <= 0 || artifactSizeBytes <= 0)
            {
                return ReleaseManifestResult.Malformed("update.invalid_payload_field");
            }

            if (!IsLowerHexSha256(artifactSha256))
            {
                return ReleaseManifestResult.Malformed("update.invalid_payload_field");
            }

            // AssumeUniversal reads a timestamp without an offset as UTC, and AdjustToUniversal
            // converts one with an offset to UTC; SpecifyKind below then pins the Kind to Utc.
            if (!DateTime.TryParse(
                    publishedAtUtc,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var publishedAt))
            {
                return ReleaseManifestResult.Malformed("update.invalid_payload_field");
            }

            // Signed-payload source gate: an artifact URL off the pinned origin is refused even though
            // the signature verified.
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
                VersionDisplay = versionDisplayParsed,
                BuildNumber = buildNumber,
                PublishedAtUtc = DateTime.SpecifyKind(publishedAt, DateTimeKind.Utc),
                ArtifactUrl = artifactUrl,
                ArtifactSha256 = artifactSha256,
                ArtifactSizeBytes = artifactSizeBytes,
                MinimumSupportedVersion = minimumSupportedVersion,
                MandatoryReason = mandatoryReason,
                ReleaseNotesSq = releaseNotesSq,
                ReleaseNotesEn = releaseNotesEn,
            };

            // Reached only when the signature and every field check have passed.
            return ReleaseManifestResult.Trusted(manifest, keyId);
        }
    }

    /// <summary>
    /// Rejects on the first unknown name and otherwise counts properties: an envelope with an extra
    /// "note" key fails at IndexOf, and one with two of the three keys fails because 2 is not 3.
    /// </summary>
    private static bool HasExactKeys(JsonElement obj, string[] expected)
    {
        var seen = 0;
        foreach (var property in obj.EnumerateObject())
        {
            if (Array.IndexOf(expected, property.Name) < 0)
            {
                return false; // unknown key — fail closed
            }

            seen++;
        }

        return seen == expected.Length; // every required key present, no extras (exact set)
    }

    /// <summary>
    /// The value is always assigned; true only for a present, string-typed, non-empty property.
    /// </summary>
    private static bool TryGetString(JsonElement obj, string name, out string value)
    {
        value = string.Empty;
        return obj.TryGetProperty(name, out var el)
            && el.ValueKind == JsonValueKind.String
            && (value = el.GetString() ?? string.Empty).Length > 0;
    }

    private static bool TryGetBounded(JsonElement obj, string name, int min, int max, out string value)
    {
        if (!TryGetString(obj, name, out value))
        {
            return false;
        }

        return value.Length >= min && value.Length <= max;
    }

    /// <summary>
    /// Unlike TryGetBounded, the minimum is one character and JSON null is allowed, but the
    /// property itself must exist.
    /// </summary>
    private static bool TryGetNullableBounded(JsonElement obj, string name, int max, out string? value)
    {
        value = null;
        if (!obj.TryGetProperty(name, out var el))
        {
            return false;
        }

        if (el.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (el.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var text = el.GetString() ?? string.Empty;
        if (text.Length == 0 || text.Length > max)
        {
            return false;
        }

        value = text;
        return true;
    }

    /// <summary>
    /// The notes budget is counted in UTF-8 bytes: 8,192 ASCII characters fit, but only 2,730
    /// three-byte characters (8,190 bytes). The value starts as string.Empty, so explicit null
    /// comes out as empty text.
    /// </summary>
    private static bool TryGetNotes(JsonElement obj, string name, out string? value)
    {
        value = string.Empty;
        if (!obj.TryGetProperty(name, out var el))
        {
            return false;
        }

        if (el.ValueKind == JsonValueKind.Null)
        {
            return true; // explicit null notes are accepted as empty
        }

        if (el.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var text = el.GetString() ?? string.Empty;
        if (System.Text.Encoding.UTF8.GetByteCount(text) > 8192)
        {
            return false;
        }

        value = text;
        return true;
    }

    /// <summary>
    /// The ValueKind check comes first because TryGetInt32 throws on a non-number element; a quoted
    /// "2" therefore returns false instead of throwing.
    /// </summary>
    private static bool TryGetInt(JsonElement obj, string name, out int value)
    {
        value = 0;
        return obj.TryGetProperty(name, out var el)
               && el.ValueKind == JsonValueKind.Number
               && el.TryGetInt32(out value);
    }

    private static bool TryGetLong(JsonElement obj, string name, out long value)
    {
        value = 0L;
        return obj.TryGetProperty(name, out var el)
               && el.ValueKind == JsonValueKind.Number
               && el.TryGetInt64(out value);
    }

    /// <summary>
    /// Only JSON true or false is accepted; a string such as "true" or a number returns false.
    /// </summary>
    private static bool TryGetBool(JsonElement obj, string name, out bool value)
    {
        value = false;
        if (!obj.TryGetProperty(name, out var el))
        {
            return false;
        }

        if (el.ValueKind == JsonValueKind.True)
        {
            value = true;
            return true;
        }

        if (el.ValueKind == JsonValueKind.False)
        {
            value = false;
            return true;
        }

        return false;
    }

    /// <summary>Exactly 64 chars, lower-case hex only — not case-folded.</summary>
    public static bool IsLowerHexSha256(string? value)
    {
        // Case is not folded: a digest with an upper-case 'A' is refused even though it is valid
        // hex.
        if (value is null || value.Length != 64)
        {
            return false;
        }

        foreach (var c in value)
        {
            var hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
            if (!hex)
            {
                return false;
            }
        }

        return true;
    }
}
