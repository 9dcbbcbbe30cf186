using System;

namespace CalneRel.Core.Updates;

/// <summary>
/// Pure decision function for whether the update flow may hand a package to
/// the OS. Deliberately stateless and side-effect free: the same code the
/// unit tests exercise is the code that guards <c>Process.Start</c>.
///
/// Nothing in here touches the OS, the network, or the filesystem. The caller
/// has to gather the evidence first; this class only weighs it.
/// </summary>
public static class UpdateInstallTrustPolicy
{
    /// <summary>
    /// Stamp token for a signed installer pinned by OS authenticity query.
    /// Windows only. Stamped per build with the certificate thumbprint.
    /// </summary>
    public const string AuthenticodePinnedToken = "authenticode-pinned";

    /// <summary>
    /// Stamp token for an updater-less native installer verified against a
    /// per-build Ed25519 manifest key, then digest-checked on the machine.
    /// Windows.
    /// </summary>
    public const string ManifestSignedUserConfirmedToken = "manifest-signed-user-confirmed";

    /// <summary>
    /// Stamp token for digest-verified Android APK internal update. A wrong
    /// signer is refused by PackageInstaller; this mode still requires this
    /// build's version-code floor, installer capability, and user action.
    /// </summary>
    public const string AndroidSignedUserConfirmedToken = "android-signed-user-confirmed";

    /// <summary>Only the stable channel may ever replace an installation.</summary>
    public const string StableChannel = "stable";

    /// <summary>
    /// Resolves the stamped token. Empty or unrecognized tokens mean
    /// <see cref="UpdateInstallTrust.Disabled"/> — the disabled build must be
    /// by default, not something anyone can talk a flag into changing.
    /// </summary>
    public static UpdateInstallTrust Parse(string? stamped) => stamped switch
    {
        AuthenticodePinnedToken => UpdateInstallTrust.AuthenticodePinned,
        ManifestSignedUserConfirmedToken => UpdateInstallTrust.ManifestSignedUserConfirmed,
        AndroidSignedUserConfirmedToken => UpdateInstallTrust.AndroidSignedUserConfirmed,
        _ => UpdateInstallTrust.Disabled
    };

    /// <summary>
    /// Mode-aware install-close comparison. Overwriting a file the still-running
    /// app maps is a running-image truth boundary, so the native lane must refuse
    /// when this build knows no installed version. Android's PackageInstaller
    /// performs its own same-or-lower package rejection while the app process may
    /// continue, so its caller supplies the installed code only when its platform
    /// surface provides one.
    /// </summary>
    public static string? EvaluateInstalledComparison(
        UpdateInstallTrust mode,
        Version? installed,
        Version? candidate)
    {
        // Disabled is refused before any version is looked at, so no version pair can open an
        // unconfigured build.
        if (mode == UpdateInstallTrust.Disabled)
            return "update.install_trust_not_configured";
        // A missing candidate counts as not newer, since nothing proves it is.
        if (candidate is null)
            return "update.install_trust_not_newer";
        if (installed is null)
        {
            // Only the Windows lanes refuse an unknown installed version; the Android lane passes
            // it through and relies on PackageInstaller's own downgrade rejection.
            return mode is UpdateInstallTrust.ManifestSignedUserConfirmed
                or UpdateInstallTrust.AuthenticodePinned
                ? "update.install_trust_installed_version_unknown"
                : null;
        }
        // Strictly greater: 2.1.0 against 2.1.0 is refused, and 2.1 against 2.1.0 is also refused
        // because Version treats the missing build part as lower.
        return candidate > installed ? null : "update.install_trust_not_newer";
    }

    /// <summary>
    /// Decides whether the native installer may be offered. Returns null when
    /// allowed, otherwise the operator-safe reason code.
    ///
    /// The two modes are not interchangeable and a check that only validates
    /// the signer is not enough:
    /// <list type="bullet">
    /// <item><description>Authenticode proves WHO signed it, not that the
    /// transport was not tampered with.</description></item>
    /// <item><description>Manifest mode proves the artifact is the one the
    /// signed manifest named, but it cannot prove the package was not
    /// weakened in transit. That is why it stays a separate lane which never
    /// calls the OS authenticity query.</description></item>
    /// </list>
    /// Neither is decided by the request — there is no argument that widens it.
    /// </summary>
    public static string? Evaluate(UpdateInstallContext ctx)
    {
        // A null context throws rather than returning a code, so the caller never mistakes it for
        // a null "allowed".
        ArgumentNullException.ThrowIfNull(ctx);

        // Both manifest lanes share one check and differ only in the platform string the manifest
        // must name.
        return ctx.Mode switch
        {
            UpdateInstallTrust.AuthenticodePinned => EvaluateAuthenticode(ctx),
            UpdateInstallTrust.ManifestSignedUserConfirmed => EvaluateManifest(ctx, "windows"),
            UpdateInstallTrust.AndroidSignedUserConfirmed => EvaluateManifest(ctx, "android"),

            // Not a different kind of failure: the same honest "not available",
            // because the build genuinely has no automatic install path.
            _ => "update.install_trust_not_configured"
        };
    }

    /// <summary>
    /// The thumbprint is only tested for presence here; matching it to the signer is left to
    /// whoever filled AuthenticodeRefusal.
    /// </summary>
    private static string? EvaluateAuthenticode(UpdateInstallContext ctx)
    {
        // No expected signer at all means no OS query was performed, so a
        // success can not be meant. Refusing is not an optional failure mode —
        // it is what stands between this lane and an unverified file under a
        // name like "CalneRelSetup.exe".
        if (string.IsNullOrWhiteSpace(ctx.PublisherThumbprint))
            return "update.installer_publisher_not_configured";

        // The signer alone is not enough: the manifest and the bytes it pins must be verified too.
        if (!ctx.ManifestSignatureVerified)
            return "update.install_trust_manifest_unverified";
        if (!ctx.ArtifactDigestVerified)
            return "update.install_trust_artifact_unverified";

        // Any non-null refusal text, including an empty string, blocks the install as it stands.
        return ctx.AuthenticodeRefusal; // null = publisher and valid chain agree
    }

    /// <summary>
    /// The first failing check is the one reported, so the order decides which reason code an
    /// operator sees.
    /// </summary>
    private static string? EvaluateManifest(UpdateInstallContext ctx, string platform)
    {
        // A whitespace-only key counts as unconfigured.
        if (!ctx.HasOrigin || !ctx.HasTrustedKeys || string.IsNullOrWhiteSpace(ctx.TrustedKeySpkiConfigured))
            return "update.install_trust_incomplete";

        if (!ctx.ManifestSignatureVerified)
            return "update.install_trust_manifest_unverified";

        if (!ctx.ArtifactDigestVerified)
            return "update.install_trust_artifact_unverified";

        if (!string.Equals(ctx.Platform, platform, StringComparison.Ordinal))
            return "update.wrong_platform";

        if (!string.Equals(ctx.Channel, StableChannel, StringComparison.Ordinal))
            return "update.install_trust_channel_not_allowed";

        if (!ctx.IsNewerThanInstalled)
            return "update.install_trust_not_newer";

        // Confirmation comes last, so a user is never credited with approving a package that
        // failed an earlier check.
        if (!ctx.UserConfirmed)
            return "update.install_trust_not_confirmed";

        return null;
    }
}
