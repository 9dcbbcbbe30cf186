/*
 * Decides whether a downloaded update may be installed, returning a refusal key string, or null to
 * allow it. Parse maps a stored mode token to UpdateInstallTrust. Evaluate sends an
 * UpdateInstallContext to a chain of checks chosen by mode. EvaluateInstalledComparison handles
 * the version gate on its own. Each chain returns its first failing check, so check order decides
 * which key a caller sees.
 */
using System;

namespace CalneRel.Core.Updates;

public static class UpdateInstallTrustPolicy
{
    public const string AuthenticodePinnedToken = "authenticode-pinned";
    public const string ManifestSignedUserConfirmedToken = "manifest-signed-user-confirmed";
    public const string AndroidSignedUserConfirmedToken = "android-signed-user-confirmed";
    public const string StableChannel = "stable";

    /// <summary>
    /// Matching is exact and case-sensitive, so unknown, differently cased or empty tokens all
    /// become Disabled, which Evaluate refuses.
    /// </summary>
    public static UpdateInstallTrust Parse(string stamped) =>
        stamped switch
        {
            AuthenticodePinnedToken => UpdateInstallTrust.AuthenticodePinned,
            ManifestSignedUserConfirmedToken => UpdateInstallTrust.ManifestSignedUserConfirmed,
            AndroidSignedUserConfirmedToken => UpdateInstallTrust.AndroidSignedUserConfirmed,
            _ => UpdateInstallTrust.Disabled,
        };

    public static string? EvaluateInstalledComparison(
        UpdateInstallTrust mode,
        Version? installed,
        Version? candidate)
    {
        if (mode == UpdateInstallTrust.Disabled)
        {
            return "update.install_trust_not_configured";
        }

        if (candidate is null)
        {
            return "update.install_trust_not_newer";
        }

        // Only the two user-confirmed modes need a known installed version.
        var installedUnknown = installed is null &&
            mode is UpdateInstallTrust.ManifestSignedUserConfirmed or UpdateInstallTrust.AndroidSignedUserConfirmed;
        if (installedUnknown)
        {
            return "update.install_trust_installed_version_unknown";
        }

        // A null installed value reaches here only in AuthenticodePinned mode. Version ordering
        // places null below any version, so a non-null candidate counts as newer. Equal versions,
        // such as 2.1 against 2.1, are refused.
        return candidate! > installed!
            ? null
            : "update.install_trust_not_newer";
    }

    public static string? Evaluate(UpdateInstallContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // Unlisted enum values get the same refusal as Disabled. Both manifest modes share one
        // chain that differs only in the required platform.
        return ctx.Mode switch
        {
            UpdateInstallTrust.AuthenticodePinned => EvaluateAuthenticode(ctx),
            UpdateInstallTrust.ManifestSignedUserConfirmed => EvaluateManifest(ctx, "windows"),
            UpdateInstallTrust.AndroidSignedUserConfirmed => EvaluateManifest(ctx, "android"),
            _ => "update.install_trust_not_configured",
        };
    }

    private static string? EvaluateAuthenticode(UpdateInstallContext ctx)
    {
        // A missing thumbprint is reported before verification state, so an unconfigured publisher
        // hides any other failure.
        if (string.IsNullOrWhiteSpace(ctx.PublisherThumbprint))
        {
            return "update.installer_publisher_not_configured";
        }

        // The signer alone is not enough: the manifest and the bytes it pins must be verified too.
        if (!ctx.ManifestSignatureVerified)
        {
            return "update.install_trust_manifest_unverified";
        }

        if (!ctx.ArtifactDigestVerified)
        {
            return "update.install_trust_artifact_unverified";
        }

        // With a thumbprint configured and both verified, the outcome is whatever refusal was
        // already computed; null there allows the install.
        return ctx.AuthenticodeRefusal;
    }

    private static string? EvaluateManifest(UpdateInstallContext ctx, string platform)
    {
        if (!ctx.HasOrigin || !ctx.HasTrustedKeys || string.IsNullOrWhiteSpace(ctx.TrustedKeySpkiConfigured))
        {
            return "update.install_trust_incomplete";
        }

        if (!ctx.ManifestSignatureVerified)
        {
            return "update.install_trust_manifest_unverified";
        }

        if (!ctx.ArtifactDigestVerified)
        {
            return "update.install_trust_artifact_unverified";
        }

        // The comparison is ordinal, so "Windows" does not match "windows"; likewise "Stable"
        // fails the channel check below.
        if (!string.Equals(ctx.Platform, platform, StringComparison.Ordinal))
        {
            return "update.wrong_platform";
        }

        if (!string.Equals(ctx.Channel, StableChannel, StringComparison.Ordinal))
        {
            return "update.install_trust_channel_not_allowed";
        }

        if (!ctx.IsNewerThanInstalled)
        {
            return "update.install_trust_not_newer";
        }

        // Confirmation is checked last, so it only matters once every integrity, platform, channel
        // and version check has passed.
        if (!ctx.UserConfirmed)
        {
            return "update.install_trust_not_confirmed";
        }

        return null;
    }
}
