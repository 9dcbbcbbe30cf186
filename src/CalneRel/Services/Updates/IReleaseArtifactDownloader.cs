using CalneRel.Core.Updates;

namespace CalneRel.Services.Updates;

/// <summary>
/// A result is successful only after verification, so an unverified file is never offered for
/// install.
/// </summary>
public interface IReleaseArtifactDownloader
{
    /// <summary>Downloads the manifest-named artifact and verifies it before returning success.</summary>
    Task<ArtifactDownloadResult> DownloadAsync(
        ReleaseManifestPayload payload,
        IProgress<ArtifactDownloadProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>Re-checks the artifact already staged for this exact release, with no network.</summary>
    Task<ArtifactDownloadResult> VerifyOnDiskAsync(
        ReleaseManifestPayload payload,
        CancellationToken ct = default);

    /// <summary>Where the installer will be executed from — the UI shows it, it never offers a choice of path.</summary>
    string ExpectedPathFor(ReleaseManifestPayload payload);
}
