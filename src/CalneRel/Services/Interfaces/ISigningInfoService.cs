namespace CalneRel.Services.Interfaces;

/// <summary>
/// Resolves the signing identity of the running installation.
/// </summary>
public interface ISigningInfoService
{
    /// <summary>
    /// SHA-256 of the running executable's signer certificate, or null when it
    /// cannot be determined.
    /// </summary>
    Task<string?> GetPackageSignerSha256Async();
}
