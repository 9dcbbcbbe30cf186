/*
 * Immutable set of facts about one update candidate; UpdateInstallTrustPolicy.Evaluate picks its
 * checks by Mode and returns a refusal key or null.
 */
namespace CalneRel.Core.Updates;

public sealed record UpdateInstallContext
{
    public UpdateInstallTrust Mode { get; init; }
    public string PublisherThumbprint { get; init; } = "";
    /// <summary>
    /// Only the Authenticode mode reads this, returning it as the final verdict.
    /// </summary>
    public string? AuthenticodeRefusal { get; init; }
    public bool HasOrigin { get; init; }
    public bool HasTrustedKeys { get; init; }
    public string TrustedKeySpkiConfigured { get; init; } = "";
    public bool ManifestSignatureVerified { get; init; }
    public bool ArtifactDigestVerified { get; init; }
    public string Platform { get; init; } = "";
    public string Channel { get; init; } = "";
    public bool IsNewerThanInstalled { get; init; }
    public bool UserConfirmed { get; init; }
}
