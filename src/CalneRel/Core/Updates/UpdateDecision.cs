using System;

namespace CalneRel.Core.Updates;

/// <summary>
/// The result of comparing a verified manifest with this installation.
///
/// An up-to-date release is a calm result, not an error: <see cref="Outcome"/> names it and
/// <see cref="NewerVersionExists"/> carries the availability.
/// </summary>
public sealed record UpdateDecision
{
    /// <summary>
    /// UpToDate is one outcome among the refusals. Only UpdateAvailable means something can be
    /// offered.
    /// </summary>
    public required UpdateDecisionOutcome Outcome { get; init; }

    /// <summary>
    /// A code such as <c>update.available</c>, <c>update.up_to_date</c> or
    /// <c>update.wrong_application</c>, or the verifier's failure code.
    /// </summary>
    public required string Code { get; init; }

    /// <summary>
    /// Every decision carries the installed build, including failures made before any manifest was
    /// read.
    /// </summary>
    public required InstalledBuild Installed { get; init; }

    /// <summary>The manifest the decision was made on. <see langword="null"/> when there was none.</summary>
    public ReleaseManifestPayload? Manifest { get; init; }

    /// <summary>Which key verified the envelope.</summary>
    public string? KeyId { get; init; }

    /// <summary>
    /// The exact envelope bytes that passed verification.
    /// </summary>
    public byte[]? VerifiedEnvelopeUtf8 { get; init; }

    /// <summary>A newer, usable build is available.</summary>
    public bool IsInstallable => Outcome == UpdateDecisionOutcome.UpdateAvailable;

    /// <summary>
    /// This is true only for UpdateAvailable. An older manifest, or one whose version and build
    /// disagree, never sets it.
    /// </summary>
    public bool NewerVersionExists => Outcome == UpdateDecisionOutcome.UpdateAvailable;

    /// <summary>
    /// Manifest, KeyId and envelope bytes stay null here. This is used for verifier failures, which
    /// have no payload.
    /// </summary>
    public static UpdateDecision Simple(UpdateDecisionOutcome outcome, string code, InstalledBuild installed) =>
        new() { Outcome = outcome, Code = code, Installed = installed };
}

/// <summary>
/// What the installation is and where its releases come from: the identity fields a payload must
/// match before its version is worth comparing.
/// </summary>
public sealed record UpdateTarget
{
    public required string AppId { get; init; }
    public required string Platform { get; init; }
    public required string Channel { get; init; }
}

/// <summary>
/// The identity checks run in a fixed order: application, then platform, then channel. The first
/// mismatch determines the code.
/// </summary>
public static class UpdateDecisionPolicy
{
    /// <summary>
    /// Identity first, then the displayed version and the build number together. A payload for
    /// another application, platform or channel, or one whose version and build disagree, is
    /// refused before it can be offered.
    /// </summary>
    public static UpdateDecision Decide(
        ReleaseManifestPayload payload, InstalledBuild installed, UpdateTarget target)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(installed);
        ArgumentNullException.ThrowIfNull(target);

        // Ordinal comparison, so identity fields that differ only in case are a mismatch.
        if (!string.Equals(payload.AppId, target.AppId, StringComparison.Ordinal))
        {
            return Refuse(UpdateDecisionOutcome.WrongApplication, "update.wrong_application", installed, payload);
        }
        if (!string.Equals(payload.Platform, target.Platform, StringComparison.Ordinal))
        {
            return Refuse(UpdateDecisionOutcome.UnsupportedPlatform, "update.wrong_platform", installed, payload);
        }
        if (!string.Equals(payload.Channel, target.Channel, StringComparison.Ordinal))
        {
            return Refuse(UpdateDecisionOutcome.WrongChannel, "update.wrong_channel", installed, payload);
        }

        // A running build that cannot be compared cannot be ordered against anything.
        if (!installed.IsComparable)
        {
            // This check comes before the build number is read. The non-null assertion below
            // relies on IsComparable having passed.
            return Refuse(UpdateDecisionOutcome.InvalidManifest, "update.uncomparable_build", installed, payload);
        }

        bool newerByVersion = payload.VersionDisplay > installed.Version;
        bool newerByBuild = payload.BuildNumber > installed.BuildNumber!.Value;

        // A manifest whose numbers disagree with themselves cannot be ranked and cannot be
        // installed over the installation.
        if (newerByVersion != newerByBuild)
        {
            // For example, version 2.1 against an installed 2.0 is newer, but build 90 against an
            // installed 100 is not. The disagreement refuses the manifest.
            return Refuse(UpdateDecisionOutcome.InvalidManifest, "update.version_build_mismatch", installed, payload);
        }
        // Reached when both comparisons are false: an equal or older release is reported as up to
        // date.
        if (!newerByVersion)
        {
            return Refuse(UpdateDecisionOutcome.UpToDate, "update.up_to_date", installed, payload);
        }

        // KeyId and VerifiedEnvelopeUtf8 are not set by this method and stay null unless the
        // caller adds them.
        return new UpdateDecision
        {
            Outcome = UpdateDecisionOutcome.UpdateAvailable,
            Code = "update.available",
            Installed = installed,
            Manifest = payload,
        };
    }

    /// <summary>
    /// Translates the verifier's refusal into a decision: an authority failure is not authorized,
    /// any other failure is an invalid manifest.
    /// </summary>
    public static UpdateDecision FromVerifierFailure(ReleaseManifestResult result, InstalledBuild installed)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Passing a trusted result here is a caller error, so it throws rather than producing a
        // decision.
        if (result.IsTrusted)
        {
            throw new ArgumentException("a trusted result is not a failure", nameof(result));
        }

        // Only authority failures, an unknown key or a bad signature, become NotAuthorized. Every
        // other refusal becomes InvalidManifest.
        var outcome = result.IsAuthorityFailure
            ? UpdateDecisionOutcome.NotAuthorized
            : UpdateDecisionOutcome.InvalidManifest;
        return UpdateDecision.Simple(outcome, result.Code, installed);
    }

    /// <summary>
    /// Refusals keep the payload so the caller can see which manifest was refused.
    /// </summary>
    private static UpdateDecision Refuse(
        UpdateDecisionOutcome outcome, string code, InstalledBuild installed, ReleaseManifestPayload payload) =>
        new()
        {
            Outcome = outcome,
            Code = code,
            Installed = installed,
            Manifest = payload,
        };
}
