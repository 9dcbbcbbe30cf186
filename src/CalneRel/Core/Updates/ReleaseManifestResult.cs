namespace CalneRel.Core.Updates;

/// <summary>
/// The verifier's verdict on one envelope: trusted, with the payload and the key id that signed it,
/// or refused with a code.
/// </summary>
public sealed record ReleaseManifestResult
{
    public required bool IsTrusted { get; init; }

    /// <summary>
    /// The refusal is about who signed: an unknown key id or a bad signature.
    /// </summary>
    public bool IsAuthorityFailure { get; init; }

    /// <summary>The refusal code; empty for a trusted result.</summary>
    public required string Code { get; init; }
    public ReleaseManifestPayload? Payload { get; init; }
    public string? KeyId { get; init; }

    public static ReleaseManifestResult Malformed(string code) => new() { IsTrusted = false, Code = code };

    public static ReleaseManifestResult Untrusted(string code)
        => new() { IsTrusted = false, IsAuthorityFailure = true, Code = code };

    public static ReleaseManifestResult Trusted(ReleaseManifestPayload payload, string keyId)
        => new() { IsTrusted = true, Code = "", Payload = payload, KeyId = keyId };
}
