namespace CalneRel.Core.Connector;

using CalneRel.Core.Models;

/// <summary>
/// Sales-channel ownership policy: decides who owns new fiscal issuance.
///
/// Modes:
///   INTERNAL             — internal POS owns sales; connector fiscal commands are blocked.
///   EXTERNAL_MANAGED     — external system owns sales; internal POS fiscal issuance is blocked.
///   INTERNAL_EMERGENCY   — internal fallback selected explicitly by an administrator; connector
///                          command intake is paused.
///   PLANET_CLOUD_MANAGED — cloud-managed; internal POS fiscal issuance is blocked.
/// A missing or unknown stored mode is treated as LEGACY_UNDECIDED: internal POS and connector
/// issuance stay blocked until an administrator explicitly selects a mode.
///
/// This type states the policy as PURE decisions (no repository, platform or UI types) so it can
/// be tested exhaustively and enforced at every mutation path. EXTERNAL_MANAGED is additionally
/// supply-gated (<see cref="IsResultModeAccepted"/> / <see cref="IsAuthorizedExternalSource"/>).
/// </summary>
public static class SalesChannelPolicy
{
    /// <summary>The decided first-run mode offered to the owner choice (installation/settings).
    /// Code reading a possibly-missing stored value treats a missing or unknown value as
    /// LEGACY_UNDECIDED via <see cref="Decide"/>, never as INTERNAL.</summary>
    public static string InitialMode() => SalesChannelMode.Internal;

    /// <summary>True when the mode is none of the defined modes, so an administrator must select
    /// one.</summary>
    public static bool RequiresOwnerSelection(string? mode)
        => !string.Equals(mode, SalesChannelMode.Internal, StringComparison.Ordinal)
           && !string.Equals(mode, SalesChannelMode.ExternalManaged, StringComparison.Ordinal)
           && !string.Equals(mode, SalesChannelMode.InternalEmergency, StringComparison.Ordinal)
           && !string.Equals(mode, SalesChannelMode.PlanetCloudManaged, StringComparison.Ordinal);

    /// <summary>
    /// Whether the cloud authority runtime is available on this build. Always false, so
    /// <see cref="ValidateCloudAuthorityActivation"/> refuses PLANET_CLOUD_MANAGED activation on
    /// every entry path.</summary>
    public static bool IsCloudAuthorityAvailable => false;

    /// <summary>
    /// Activation refusal for PLANET_CLOUD_MANAGED while <see cref="IsCloudAuthorityAvailable"/> is
    /// false: null when the mode may proceed, otherwise the typed validation error every activation
    /// entry path must raise so a refused activation writes nothing.
    /// </summary>
    public static ValidationError? ValidateCloudAuthorityActivation()
    {
        if (IsCloudAuthorityAvailable)
        {
            return null;
        }

        // Returned on every call while IsCloudAuthorityAvailable is false; the null branch above
        // cannot run on this build.
        return new ValidationError(
            "ACTIVATION_CLOUD_AUTHORITY_UNAVAILABLE",
            "Planet Cloud authority cannot be activated on this build: the Cloud correction contract, its signature verifier and the reservation transport are not implemented. Until they are, no correction could obtain the reservation this mode requires.",
            "mode");
    }

    /// <summary>Decide whether an invocation may write as a fiscal sale/reversal.</summary>
    /// <param name="transitionState">Persisted transition state; REVALIDATE_REQUIRED holds
    /// connector commands back in EXTERNAL_MANAGED.</param>
    public static SalesChannelDecision Decide(
        string? mode,
        SalesChannelOrigin origin,
        string? transitionState = null)
    {
        // Maintenance commands are not fiscal sales and are never blocked by the mode.
        if (origin is SalesChannelOrigin.ActivationMaintenance
                   or SalesChannelOrigin.RuntimeMaintenance
                   or SalesChannelOrigin.InternalRemediationResult)
        {
            // Checked before the mode, so maintenance and remediation results pass even under
            // REVALIDATE_REQUIRED or an undecided mode.
            return SalesChannelDecision.Allow;
        }

        // EXTERNAL_MANAGED under REVALIDATE_REQUIRED: the connector handshake must be re-proven
        // before new commands are accepted.
        if (string.Equals(mode, SalesChannelMode.ExternalManaged, StringComparison.Ordinal)
            && string.Equals(transitionState, ActivationTransitionStates.RevalidateRequired, StringComparison.Ordinal)
            && origin == SalesChannelOrigin.ConnectorCommand)
        {
            // Only connector commands are held back here; internal POS origins fall through to the
            // EXTERNAL_MANAGED arm below, which blocks them anyway.
            return SalesChannelDecision.Block(
                "OPERATING_MODE_REVALIDATION_REQUIRED",
                "The restored external connection must complete a fresh authenticated handshake and canonical result query before new fiscal commands are accepted.");
        }

        // Modes compare ordinally, so "internal" or a padded value lands in the default arm and is
        // treated as LEGACY_UNDECIDED, not as INTERNAL.
        return mode switch
        {
            SalesChannelMode.Internal => origin == SalesChannelOrigin.ConnectorCommand
                ? SalesChannelDecision.Block(
                    "OPERATING_MODE_INTERNAL",
                    "This MimeNia is in internal-POS mode; external fiscal commands are not accepted. An administrator must activate the external system in Settings first.")
                : SalesChannelDecision.Allow,
            SalesChannelMode.ExternalManaged or SalesChannelMode.PlanetCloudManaged => origin is SalesChannelOrigin.InternalPosSale or SalesChannelOrigin.InternalPosReversal
                ? SalesChannelDecision.Block(
                    "CONNECTOR_INTERNAL_POS_BLOCKED",
                    "Sales, returns and cancellations are managed by the connected external system. The internal POS is blocked so no sale can bypass its inventory and reports.")
                : SalesChannelDecision.Allow,
            SalesChannelMode.InternalEmergency => origin == SalesChannelOrigin.ConnectorCommand
                ? SalesChannelDecision.Block(
                    "OPERATING_MODE_EMERGENCY",
                    "MimeNia is in emergency internal mode; external command intake is paused until the emergency is resolved by an administrator.")
                : SalesChannelDecision.Allow,
            _ => origin is SalesChannelOrigin.InternalPosSale or SalesChannelOrigin.InternalPosReversal or SalesChannelOrigin.ConnectorCommand
                ? SalesChannelDecision.Block(
                    "OPERATING_MODE_OWNER_SELECTION_REQUIRED",
                    "An administrator must select whether the internal POS or the external system owns new fiscal issuance.")
                : SalesChannelDecision.Allow,
        };
    }

    /// <summary>
    /// EXTERNAL_MANAGED supplier cross-checks at activation.
    /// <para>
    /// `resultMode` MUST be the connector-supplied value. A NONE result mode means the approved
    /// fiscal result cannot be delivered and is therefore unacceptable in managed mode.
    /// </para>
    /// </summary>
    public static bool IsResultModeAccepted(string? mode, string? resultMode)
    {
        // The result-mode check applies only in EXTERNAL_MANAGED; every other mode, including
        // null, accepts any value.
        if (!string.Equals(mode, SalesChannelMode.ExternalManaged, StringComparison.Ordinal))
        {
            return true;
        }

        // Null becomes empty, so a missing result mode is accepted here; only a value equal to
        // NONE after trimming, in any case, is refused.
        return !string.Equals(
            (resultMode ?? "").Trim(),
            ConnectorResultDelivery.None,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// EXTERNAL_MANAGED tenant isolation: fiscal-issuance commands are only ADMISSIBLE from the one
    /// authorized external (system, instance) supplier. A different or
    /// otherwise-unknown connector source is not authorized. Identity values are compared
    /// trimmed-case-insensitively.
    /// </summary>
    public static bool IsAuthorizedExternalSource(
        string? mode,
        string? authorizedSystem,
        string? authorizedInstanceId,
        string? candidateSystem,
        string? candidateInstanceId)
    {
        // Outside EXTERNAL_MANAGED any source, including one with no identity at all, counts as
        // authorized.
        if (!string.Equals(mode, SalesChannelMode.ExternalManaged, StringComparison.Ordinal))
        {
            return true;
        }

        // Both the system and the instance must match; a match on only one of them is refused.
        return IdentityEquals(authorizedSystem, candidateSystem)
            && IdentityEquals(authorizedInstanceId, candidateInstanceId);
    }

    /// <summary>
    /// A blank value on either side never matches, so two blank identities are not equal. For
    /// example " ERP-A " and "erp-a" match.
    /// </summary>
    private static bool IdentityEquals(string? left, string? right)
        => !string.IsNullOrWhiteSpace(left)
        && !string.IsNullOrWhiteSpace(right)
        && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Activation preconditions for EXTERNAL_MANAGED: administrator, configured fiscal identity,
    /// valid license with the connector module, valid certificate, matching scope, a supported
    /// transport, source identity, configured binding, no in-flight connector commands, a
    /// successful handshake, the declared canonical result capability and a successful result query.
    /// The caller supplies the already-validated facts.
    /// </summary>
    public static IReadOnlyList<ValidationError> ValidateExternalActivation(ExternalActivationInput input)
    {
        // Every failed check is collected rather than stopping at the first, so the caller can
        // report all missing preconditions together; an empty list means activation may proceed.
        var errors = new List<ValidationError>();
        if (input is null)
        {
            errors.Add(new ValidationError("ACTIVATION_INPUT_NULL", "Activation input is null."));
            return errors;
        }

        // No return follows, so an emergency-mode input still collects every later error as well.
        if (string.Equals(input.CurrentMode, SalesChannelMode.InternalEmergency, StringComparison.Ordinal))
        {
            errors.Add(new ValidationError(
                "ACTIVATION_MODE_INVALID",
                "Resolve the emergency mode before re-activating the external system.",
                "currentMode"));
        }
        // Activation from PLANET_CLOUD_MANAGED is refused through the shared cloud gate, so this
        // path gives the same error code as every other entry path.
        if (string.Equals(input.CurrentMode, SalesChannelMode.PlanetCloudManaged, StringComparison.Ordinal))
        {
            var cloudGate = ValidateCloudAuthorityActivation();
            if (cloudGate is not null)
            {
                errors.Add(cloudGate);
            }
        }

        if (!input.ActorIsAdmin)
        {
            errors.Add(new ValidationError("CHANNEL_NOT_ADMINISTRATOR",
                "Only an administrator may change the sales-channel owner.", "actor"));
        }

        if (!input.FiscalIdentityConfigured)
        {
            errors.Add(new ValidationError("ACTIVATION_FISCAL_IDENTITY_MISSING",
                "The fiscal identity (NUI/branch/POS) is not configured.", "fiscalIdentity"));
        }

        if (!input.LicenseValid)
        {
            errors.Add(new ValidationError("ACTIVATION_LICENSE_INVALID",
                "A valid MimeNia commercial license is required.", "license"));
        }
        if (!input.LicenseHasConnectorModule)
        {
            errors.Add(new ValidationError("ACTIVATION_LICENSE_MODULE_MISSING",
                "The commercial license does not include the connector module.", "license.modules"));
        }
        if (!input.CertificateValid)
        {
            errors.Add(new ValidationError("ACTIVATION_CERTIFICATE_INVALID",
                "A valid fiscal certificate is required.", "certificate"));
        }

        if (!input.ScopeMatches)
        {
            errors.Add(new ValidationError("ACTIVATION_SCOPE_MISMATCH",
                "The external system's NUI/branch/POS/environment does not match this TELRADOR.", "scope"));
        }

        // Trimmed, so " HTTP " is accepted if "HTTP" is known; whether case matters depends on the
        // comparer of SalesChannelTransport.Known.
        var transport = (input.Transport ?? "").Trim();
        if (!SalesChannelTransport.Known.Contains(transport))
        {
            errors.Add(new ValidationError("ACTIVATION_TRANSPORT_INVALID",
                "A supported transport (HTTP, FILE_DROP, ANDROID_IPC) must be selected.", "transport"));
        }

        // Blank or whitespace-only values count as missing; the identity is not compared with any
        // authorized source here.
        if (string.IsNullOrWhiteSpace(input.SourceSystem) || string.IsNullOrWhiteSpace(input.SourceInstanceId))
        {
            errors.Add(new ValidationError("ACTIVATION_SOURCE_IDENTITY_MISSING",
                "The source system and instance identity are required.", "source"));
        }

        if (!input.BindingConfigured)
        {
            errors.Add(new ValidationError("ACTIVATION_BINDING_MISSING",
                "The transport binding/token is not configured.", "binding"));
        }

        // The same count check appears in deactivation and emergency entry, so no ownership change
        // happens while commands are still pending or processing.
        if (input.InFlightCommandCount > 0)
        {
            errors.Add(new ValidationError("CHANNEL_INFLIGHT_COMMANDS",
                $"{input.InFlightCommandCount} connector command(s) are pending or processing; drain them first.",
                "inbox"));
        }

        if (!input.HandshakeSucceeded)
        {
            errors.Add(new ValidationError("ACTIVATION_HANDSHAKE_FAILED",
                "No recent successful handshake from the source system was observed.", "handshake"));
        }

        // An exact ordinal match on "1.0" after trimming; "1.00" or "1" is refused.
        if (!string.Equals((input.ResultCapability ?? "").Trim(), "1.0", StringComparison.Ordinal))
        {
            errors.Add(new ValidationError("ACTIVATION_RESULT_CAPABILITY_MISSING",
                "The integration must declare canonical result capability '1.0' (resultMode=NONE is not accepted in externally managed mode).", "resultCapability"));
        }
        if (!input.ResultQuerySucceeded)
        {
            errors.Add(new ValidationError("ACTIVATION_RESULT_QUERY_FAILED",
                "The source has not successfully queried the canonical result endpoint after its matching handshake.", "resultQuery"));
        }

        return errors;
    }

    /// <summary>
    /// Pure deactivation preconditions: administrator and an empty command position. Emergency
    /// resolution carries its own checks in <see cref="ValidateEmergencyResolution"/>.
    /// </summary>
    public static IReadOnlyList<ValidationError> ValidateDeactivation(bool isAdmin, int inFlightCommandCount)
    {
        var errors = new List<ValidationError>();
        if (!isAdmin)
        {
            errors.Add(new ValidationError("CHANNEL_NOT_ADMINISTRATOR",
                "Only an administrator may change the sales-channel owner.", "actor"));
        }

        if (inFlightCommandCount > 0)
        {
            errors.Add(new ValidationError("CHANNEL_INFLIGHT_COMMANDS",
                $"{inFlightCommandCount} connector command(s) are pending or processing; drain them first.",
                "inbox"));
        }

        return errors;
    }

    /// <summary>
    /// Pure preconditions for EXTERNAL_MANAGED → INTERNAL_EMERGENCY:
    /// administrator, explicit reason, EXTERNAL_MANAGED origin, empty command position.
    /// </summary>
    public static IReadOnlyList<ValidationError> ValidateEmergencyEntry(
        string? currentMode, bool isAdmin, string? reason, int inFlightCommandCount)
    {
        var errors = new List<ValidationError>();
        if (!isAdmin)
        {
            errors.Add(new ValidationError("CHANNEL_NOT_ADMINISTRATOR",
                "Only an administrator may enter emergency mode.", "actor"));
        }

        if (string.IsNullOrWhiteSpace(reason))
        {
            errors.Add(new ValidationError("EMERGENCY_REASON_REQUIRED",
                "An explicit reason is required to enter emergency mode.", "reason"));
        }

        if (!string.Equals(currentMode, SalesChannelMode.ExternalManaged, StringComparison.Ordinal))
        {
            errors.Add(new ValidationError("EMERGENCY_MODE_INVALID",
                "Emergency internal mode exists only while an external system manages sales.", "currentMode"));
        }

        if (inFlightCommandCount > 0)
        {
            errors.Add(new ValidationError("CHANNEL_INFLIGHT_COMMANDS",
                $"{inFlightCommandCount} connector command(s) are pending or processing; drain them first.",
                "inbox"));
        }

        return errors;
    }

    /// <summary>
    /// Pure preconditions for resolving INTERNAL_EMERGENCY: administrator, and when returning to
    /// EXTERNAL_MANAGED, every emergency-origin transaction acknowledged by the external system.
    /// </summary>
    public static IReadOnlyList<ValidationError> ValidateEmergencyResolution(
        bool isAdmin, bool returnToExternal, int unacknowledgedEmergencyCount, bool supportOverride)
    {
        var errors = new List<ValidationError>();
        if (!isAdmin)
        {
            errors.Add(new ValidationError("CHANNEL_NOT_ADMINISTRATOR",
                "Only an administrator may resolve emergency mode.", "actor"));
        }

        // Unacknowledged work blocks only a return to EXTERNAL_MANAGED; resolving to internal mode
        // passes with any count. supportOverride is not read here.
        if (returnToExternal && unacknowledgedEmergencyCount > 0)
        {
            errors.Add(new ValidationError("EMERGENCY_UNACKNOWLEDGED_WORK",
                $"{unacknowledgedEmergencyCount} emergency-origin transaction(s) have not been acknowledged " +
                "by the external system. Resolve to internal mode.", "emergencyWork"));
        }

        return errors;
    }

    /// <summary>
    /// Device-change startup verdict. A changed machine fingerprint while EXTERNAL_MANAGED or
    /// INTERNAL_EMERGENCY invalidates authorized-supplier continuity → fallback to plain INTERNAL and
    /// an explicit re-activation requirement. The effective mode is INTERNAL and <c>ForcedInternal</c>
    /// is set with reason CHANNEL_DEVICE_CHANGED. No stored fingerprint or a matching fingerprint
    /// yields the stored mode unchanged.
    /// </summary>
    public static SalesChannelDeviceVerdict EvaluateDeviceForStartup(
        string? storedMode, string? storedFingerprint, string? currentFingerprint)
    {
        // A missing stored mode is read here as INTERNAL, not LEGACY_UNDECIDED as Decide would
        // treat it.
        var stored = storedMode ?? SalesChannelMode.Internal;
        var lastKnown = (storedFingerprint ?? "").Trim();
        var current = (currentFingerprint ?? "").Trim();

        // With no stored fingerprint the current one is captured only when it is non-blank, so a
        // blank current fingerprint leaves the first binding for a later start.
        if (lastKnown.Length == 0)
        {
            // Pre-device-binding installation: remember the current device, change nothing.
            return new SalesChannelDeviceVerdict(stored, Changed: false,
                AdoptFingerprint: current.Length > 0, ReasonCode: null);
        }

        // Fingerprints compare trimmed and case-insensitively, so "AB12" and " ab12" count as the
        // same device.
        if (string.Equals(lastKnown, current, StringComparison.OrdinalIgnoreCase))
        {
            return new SalesChannelDeviceVerdict(stored, Changed: false,
                AdoptFingerprint: false, ReasonCode: null);
        }

        // The fingerprint changed. Only the external-facing modes must fall back.
        var needsFallback = string.Equals(stored, SalesChannelMode.ExternalManaged, StringComparison.Ordinal)
                            || string.Equals(stored, SalesChannelMode.InternalEmergency, StringComparison.Ordinal);
        // INTERNAL, PLANET_CLOUD_MANAGED and undecided modes keep their stored value on a device
        // change; only the new fingerprint is recorded.
        if (!needsFallback)
        {
            return new SalesChannelDeviceVerdict(stored, Changed: false,
                AdoptFingerprint: true, ReasonCode: null);
        }

        // The fingerprint is recaptured, so the next start on the same device matches and does not
        // report the change again.
        return new SalesChannelDeviceVerdict(SalesChannelMode.Internal, Changed: true,
            AdoptFingerprint: true, ReasonCode: "CHANNEL_DEVICE_CHANGED");
    }
}
