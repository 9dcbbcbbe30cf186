namespace CalneRel.Core.Updates;

/// <summary>What an update check concluded; see <see cref="UpdateDecision"/>.</summary>
public enum UpdateDecisionOutcome
{
    UpdateAvailable,
    UpToDate,
    WrongApplication,
    UnsupportedPlatform,
    WrongChannel,
    InvalidManifest,
    NotAuthorized,
    NotConfigured,
    ServiceUnavailable,
    ArtifactUnverified,
    UntrustedManifest,
}
