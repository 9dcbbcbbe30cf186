using System;

namespace CalneRel.Core.Updates;

/// <summary>
/// The schema-2 release manifest as signed by the release key, read by
/// <see cref="ReleaseManifestVerifier"/> only after the signature verified.
/// </summary>
public sealed record ReleaseManifestPayload
{
    public required int Schema { get; init; }
    public required string AppId { get; init; }
    public required string Platform { get; init; }
    public required string Channel { get; init; }
    public required Version VersionDisplay { get; init; }
    public required long BuildNumber { get; init; }
    public required DateTime PublishedAtUtc { get; init; }
    public required string ArtifactUrl { get; init; }

    /// <summary>Lower-case hex SHA-256 of the artifact.</summary>
    public required string ArtifactSha256 { get; init; }
    public required long ArtifactSizeBytes { get; init; }
    public Version? MinimumSupportedVersion { get; init; }
    public string? MandatoryReason { get; init; }
    public string? ReleaseNotesSq { get; init; }
    public string? ReleaseNotesEn { get; init; }
}
