namespace CalneRel.Core.Updates;

/// <summary>
/// Everything the install-trust gate may look at. Built by the host so it
/// can place real evidence here. Anything that did NOT actually succeed in
/// this run must still be false — these are not configuration.
/// </summary>
public sealed record UpdateInstallContext
{
    /// <summary>
    /// Selects which evaluation lane applies; the default enum value goes to the catch-all arm and
    /// is refused as not configured.
    /// </summary>
    public UpdateInstallTrust Mode { get; init; }

    /// <summary>SHA-1 thumbprint the package signature must carry.</summary>
    public string PublisherThumbprint { get; init; } = "";

    /// <summary>Result of the OS authenticity query; empty means it passed.</summary>
    public string? AuthenticodeRefusal { get; init; }

    /// <summary>
    /// Origin, trusted keys and a configured key are checked together; any one missing refuses with
    /// the same incomplete code.
    /// </summary>
    public bool HasOrigin { get; init; }
    public bool HasTrustedKeys { get; init; }

    /// <summary>A key is configured (per-build stamp, never defaulted).</summary>
    public string TrustedKeySpkiConfigured { get; init; } = "";

    /// <summary>
    /// These two are checked in this order, so an unverified manifest is reported before an
    /// unverified artifact.
    /// </summary>
    public bool ManifestSignatureVerified { get; init; }
    public bool ArtifactDigestVerified { get; init; }

    /// <summary>Manifest platform the *running* client may accept.</summary>
    public string Platform { get; init; } = "";
    /// <summary>
    /// Compared ordinally against "stable", so "Stable" or " stable" is refused.
    /// </summary>
    public string Channel { get; init; } = "";
    public bool IsNewerThanInstalled { get; init; }
    public bool UserConfirmed { get; init; }
}
