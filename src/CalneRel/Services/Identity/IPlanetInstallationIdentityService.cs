#nullable enable
namespace CalneRel.Services.Identity;

/// <summary>
/// Two signing paths exist. SignInstallationProofAsync always returns a string, while
/// TrySignReadyCanonicalAsync returns null until the installation is Ready. The caller supplies
/// signedAtUtc for proofs.
/// </summary>
public interface IPlanetInstallationIdentityService
{
    /// <summary>
    /// Ensures Cloud knows this installation; returns persisted registration (creates Activation Pending locally if missing).
    /// </summary>
    Task<Models.Database.PlanetInstallationRegistration> EnsureLocalInstallationAsync(CancellationToken ct = default);

    /// <summary>Sign installation nonce proof with this device's ECDSA P-256 key (purpose after the proof contract freeze).</summary>
    Task<string> SignInstallationProofAsync(string challengeNonce, string purpose, DateTime signedAtUtc, CancellationToken ct = default);

    /// <summary>
    /// Null when no public key is available. Callers must handle that case.
    /// </summary>
    Task<string?> TryGetPublicKeySpkiBase64Async(CancellationToken ct = default);

    /// <summary>Lightweight sync state for sales/health banners (does not call Cloud).</summary>
    Task<CalneRel.Core.Identity.InstallationIdentityState> GetLocalStateAsync(CancellationToken ct = default);

    /// <summary>The installation registration once it is Ready; null until challenge completes.</summary>
    Task<Models.Database.PlanetInstallationRegistration?> TryGetReadyInstallationAsync(CancellationToken ct = default);

    /// <summary>RSA-PSS signature (SHA-256, installation+cloud public SPKI identity bound) over canonical pairing payload; null if not Ready.</summary>
    Task<string?> TrySignReadyCanonicalAsync(string canonical, CancellationToken ct = default);
}
