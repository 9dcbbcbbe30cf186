using System;

namespace CalneRel.Core.Identity;

/// <summary>
/// Pure decisions over installation identity state. Fail-closed by construction: anything unrecognized (an
/// unknown status string, a registration without a key) resolves to a recovery state, never to "ready".
/// </summary>
public static class InstallationIdentityPolicy
{
    /// <summary>Status codes persisted on <c>LocalRegistration.IdentityStatus</c>.</summary>
    public const string StatusActive = "Active";
    public const string StatusKeyMissing = "KeyMissing";
    /// <summary>Terminal: only re-enrollment can recover the installation. No status-only migration or
    /// automatic retry may turn this into Active.</summary>
    public const string StatusBroken = "Broken";

    /// <summary>
    /// Same as passing no bootstrap id, so a key without a registration id always maps to
    /// RegistrationMissingKeyPresent here.
    /// </summary>
    public static InstallationIdentityState Evaluate(string? planetInstallationId, string? status, bool privateKeyPresent)
       => Evaluate(planetInstallationId, status, privateKeyPresent, bootstrapInstallationId: null);

    public static InstallationIdentityState Evaluate(string? planetInstallationId, string? status,
                                                     bool privateKeyPresent, string? bootstrapInstallationId)
    {
        if (string.IsNullOrWhiteSpace(planetInstallationId))
        {
            if (!privateKeyPresent)
            {
                return InstallationIdentityState.Absent;
            }

            // Key present without an id is normally a half-written store. But if bootstrap already recorded the
            // identity, we are between "enqueued" and "LocalRegistration written" (a crash) — still recoverable.
            return string.IsNullOrWhiteSpace(bootstrapInstallationId)
                ? InstallationIdentityState.RegistrationMissingKeyPresent
                : InstallationIdentityState.BootstrapInterrupted;
        }

        // Status compares case-insensitively. Broken is checked before the key, so no key state
        // can lift it.
        if (string.Equals(status, StatusBroken, StringComparison.OrdinalIgnoreCase))
        {
            // Terminal regardless of a surviving key.
            return InstallationIdentityState.Broken;
        }

        // A lost key outranks an Active status: a registration marked Active without its key needs
        // recovery, not signing.
        if (string.Equals(status, StatusKeyMissing, StringComparison.OrdinalIgnoreCase) || !privateKeyPresent)
        {
            return InstallationIdentityState.KeyMissing;
        }

        if (string.Equals(status, StatusActive, StringComparison.OrdinalIgnoreCase) && privateKeyPresent)
        {
            return InstallationIdentityState.Ready;
        }

        // Any other status string, including null or empty, lands here rather than in Ready.
        return InstallationIdentityState.Broken;
    }

    /// <summary>
    /// Whether the app may generate a brand-new installation identity right now. Only Absent qualifies: an
    /// existing registration with a lost key must go through recovery under its recorded identity.
    /// </summary>
    public static bool MayMintNewIdentity(InstallationIdentityState state) => state == InstallationIdentityState.Absent;

    /// <summary>Interrupted bootstrap: retry restart/claim under the already-recorded identity.</summary>
    public static bool MayResumeInterruptedBootstrap(InstallationIdentityState state)
        => state == InstallationIdentityState.BootstrapInterrupted;

    /// <summary>
    /// Ready requires both Active status and a present key, so proofs are never signed otherwise.
    /// </summary>
    public static bool MaySignProofs(InstallationIdentityState state) => state == InstallationIdentityState.Ready;

    /// <summary>
    /// BootstrapInterrupted is not included; it resumes under the recorded identity instead.
    /// </summary>
    public static bool RequiresControlledRebind(InstallationIdentityState state)
        => state is InstallationIdentityState.RegistrationMissingKeyPresent
                 or InstallationIdentityState.KeyMissing
                 or InstallationIdentityState.RebindMigrationRequired;
}
