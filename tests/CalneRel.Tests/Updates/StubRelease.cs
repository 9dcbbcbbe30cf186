// Signs release manifests with the stand-in release server's key (stubs/ReleaseServer), for the update tests.
using System.Security.Cryptography;
using System.Text.Json;

namespace CalneRel.Tests.Updates;

/// <summary>
/// Builds manifest envelopes for the update tests: Payload makes the JSON, Sign signs those bytes
/// with the PEM key, and Envelope wraps both in base64 under a key id.
/// </summary>
internal static class StubRelease
{
    /// <summary>The stand-in's private key, copied beside the tests from stubs/ReleaseServer.</summary>
    public static ECDsa Key()
    {
        // Each call creates and loads a new key, so the caller owns it and disposes it, as Sign
        // and SpkiB64 do with using.
        var key = ECDsa.Create();
        // The PEM is read from the test output folder, so if the file is not copied there, every
        // caller fails at this point.
        key.ImportFromPem(File.ReadAllText(
            Path.Combine(AppContext.BaseDirectory, "stubs", "ReleaseServer", "release-signing-key.pem")));
        return key;
    }

    public static string SpkiB64()
    {
        using var key = Key();
        // The SubjectPublicKeyInfo DER in base64 is the form that ReleaseKeyLoader.FromPairs is
        // given in the verifier tests.
        return Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>A schema-2 payload for a stable Windows release.</summary>
    public static byte[] Payload(string artifactUrl, string sha256, long size, string version = "99.0.0") =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = 2,
            app_id = "mimenia",
            platform = "windows",
            channel = "stable",
            version_display = version,
            build_number = 990,
            published_at_utc = "2026-01-01T00:00:00Z",
            artifact_url = artifactUrl,
            artifact_sha256 = sha256,
            artifact_size_bytes = size,
            minimum_supported_version = (string?)null,
            mandatory_reason = (string?)null,
            release_notes_sq = (string?)null,
            release_notes_en = (string?)null,
        });

    public static byte[] Sign(byte[] payload)
    {
        using var key = Key();
        // ECDSA over SHA-256 in the DER sequence form, which is the encoding the envelope's
        // signature_der_b64 field names.
        return key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }

    /// <summary>
    /// The payload is carried as base64 of the exact signed bytes, so the signature stays tied to
    /// them whatever JSON formatting the envelope itself gets.
    /// </summary>
    public static byte[] Envelope(string keyId, byte[] payload, byte[] signature) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            key_id = keyId,
            payload_b64 = Convert.ToBase64String(payload),
            signature_der_b64 = Convert.ToBase64String(signature),
        });
}
