#nullable enable

namespace CalneRel.Core.Licensing;

/// <summary>
/// The public keys a licence signature is verified against, by key id (SubjectPublicKeyInfo DER,
/// ECDSA P-256). No licence signing key ships in this build, so every licence is refused.
/// </summary>
public static class LicenseSigningKeys
{
    public static IReadOnlyDictionary<string, byte[]> ProductionTrusted { get; } = new Dictionary<string, byte[]>();

    /// <summary>QA keys are never trusted in this build.</summary>
    public static bool QaKeysTrusted => false;

    public static IReadOnlyDictionary<string, byte[]> Trusted => ProductionTrusted;
}
