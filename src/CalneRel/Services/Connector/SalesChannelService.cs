/*
 * Keeps the single stored row that says who owns sales: the internal POS, an external system, or
 * an internal emergency fallback. It changes that row only through writes that are checked against
 * its StateVersion. Most public methods first go through GetStateAsync, which creates and
 * normalizes the row once per instance before reading it. Intake checks and transitions hand the
 * row's facts to SalesChannelPolicy, together with license, certificate, scope and binding facts
 * from the environment and counts of in-flight inbox work, and refuse with validation errors when
 * it objects. Handshake and result-query observations store the timestamps that activation and
 * restore revalidation later require within HandshakeWindow.
 */
using CalneRel.Core.Connector;
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

/// <summary>
/// Stored external-sales ownership with compare-and-swap transitions, emergency
/// fallback, restore revalidation and the administrator workflow. External
/// activation requires a recent handshake and canonical result query from the
/// same source within the handshake window.
/// </summary>
public sealed class SalesChannelService : ISalesChannelService, ISalesChannelIntakeGate, IConnectorCapabilityObserver
{
    /// <summary>
    /// Written to the stored row on activation when the request gives no consent version of its
    /// own.
    /// </summary>
    public const string CurrentConsentVersion = "2026-07-P2-1";
    /// <summary>
    /// Shared freshness limit for handshake and result-query evidence. With a handshake at 10:00, a
    /// check at 10:14 passes and a check at 10:16 fails.
    /// </summary>
    public static readonly TimeSpan HandshakeWindow = TimeSpan.FromMinutes(15);

    private readonly IConnectorOperatingStateRepository _stateRepository;
    private readonly IIntegrationInboxRepository _inbox;
    private readonly ISalesChannelEnvironment _environment;
    /// <summary>
    /// Lets only one caller at a time run InitializeAsync; _initialized records that initialization
    /// has completed for this instance.
    /// </summary>
    private readonly SemaphoreSlim _initGate = new(1, 1);
    private bool _initialized;

    public SalesChannelService(IConnectorOperatingStateRepository stateRepo, IIntegrationInboxRepository inbox, ISalesChannelEnvironment env)
        => (_stateRepository, _inbox, _environment) = (stateRepo, inbox, env);

    /// <summary>
    /// Uses double-checked locking, so initialization runs at most once per instance. If
    /// InitializeAsync throws, _initialized stays false and the next call tries again. The row is
    /// then re-read on every call, so it reflects writes made elsewhere.
    /// </summary>
    public async Task<ConnectorOperatingState> GetStateAsync(CancellationToken ct = default)
    {
        if (!_initialized)
        {
            await _initGate.WaitAsync(ct);
            try { if (!_initialized) { await InitializeAsync(ct); _initialized = true; } }
            finally { _initGate.Release(); }
        }
        // Initialization should always leave a row behind, so a missing row here is treated as an
        // invalid state rather than as an empty one.
        return await _stateRepository.GetAsync(ct) ?? throw new InvalidOperationException("Sales-channel state row missing after initialization.");
    }

    public async Task<SalesChannelDecision> DecideAsync(SalesChannelOrigin origin,
        CancellationToken ct = default)
    {
        var state = await GetStateAsync(ct);
        // Reads the current state and asks the policy whether the given origin may act under the
        // stored mode and transition state.
        return SalesChannelPolicy.Decide(state.Mode, origin, state.TransitionState);
    }

    /// <summary>
    /// Goes straight to the repository without GetStateAsync, so it does not trigger
    /// initialization.
    /// </summary>
    public async Task<int> CountEmergencyOriginWorkAsync(CancellationToken ct = default)
        => await _stateRepository.CountEmergencyOriginTransactionsAsync(ct);

    public async Task<CalneRel.Core.Connector.ValidationError?> CheckIntakeAsync(
        string operation, string resultMode, string sourceSystem, string sourceInstanceId,
        CancellationToken ct = default)
    {
        var state = await GetStateAsync(ct);
        // Incoming intake is judged as a connector command. Three checks run in order, and the
        // first one that fails is returned as the only error. A null result means the command is
        // accepted.
        var decision = SalesChannelPolicy.Decide(state.Mode, SalesChannelOrigin.ConnectorCommand,
            state.TransitionState);
        if (!decision.Allowed)
            return new CalneRel.Core.Connector.ValidationError(decision.Code, decision.Message, "operatingMode");
        // Compares the command's source with the source stored at activation, which lets the
        // policy reject a second external system that sends commands.
        if (!SalesChannelPolicy.IsAuthorizedExternalSource(state.Mode, state.SourceSystem, state.SourceInstanceId,
                sourceSystem, sourceInstanceId))
            return new CalneRel.Core.Connector.ValidationError("OPERATING_MODE_SOURCE_MISMATCH",
                "This command source is not the external system authorized for this MimeNia scope.", "source");
        // Rejects a result mode that the policy does not accept for the current mode.
        if (!SalesChannelPolicy.IsResultModeAccepted(state.Mode, resultMode))
            return new CalneRel.Core.Connector.ValidationError("RESULT_MODE_NONE_UNSUPPORTED",
                "resultMode NONE is not accepted while an external system manages sales — the owner integration must consume canonical results.",
                "resultMode");
        return null;
    }

    public async Task<ConnectorCapabilityObservationResult> ObserveHandshakeAsync(
        ConnectorCapabilityHandshake handshake, CancellationToken ct = default)
    {
        var errors = new List<CalneRel.Core.Connector.ValidationError>();
        // Both identity and capability problems are collected before returning, so one response
        // reports every missing part. A null handshake yields both errors.
        if (handshake is null || string.IsNullOrWhiteSpace(handshake.SourceSystem)
                              || string.IsNullOrWhiteSpace(handshake.SourceInstanceId))
            errors.Add(new CalneRel.Core.Connector.ValidationError("ACTIVATION_SOURCE_IDENTITY_MISSING",
                "The source system and instance identity are required.", "source"));
        // The capability is trimmed and then compared exactly, so " 1.0 " passes while "1.00" and
        // "1" fail.
        if (handshake is null || !string.Equals((handshake.ResultCapability ?? "").Trim(),
                "1.0", StringComparison.Ordinal))
            errors.Add(new CalneRel.Core.Connector.ValidationError("ACTIVATION_RESULT_CAPABILITY_MISSING",
                "The integration must declare canonical result capability '1.0'.", "resultCapability"));
        if (errors.Count > 0) return new ConnectorCapabilityObservationResult(false, errors);

        // The earlier return already excludes a null handshake, so the null-forgiving operator
        // holds here.
        var safeHandshake = handshake!;
        var state = await GetStateAsync(ct);
        // A handshake only counts if it comes from a source the policy authorizes for the stored
        // mode and identity.
        if (!SalesChannelPolicy.IsAuthorizedExternalSource(state.Mode, state.SourceSystem, state.SourceInstanceId,
                safeHandshake.SourceSystem, safeHandshake.SourceInstanceId))
            return new ConnectorCapabilityObservationResult(false,
                new[] { new CalneRel.Core.Connector.ValidationError("OPERATING_MODE_SOURCE_MISMATCH",
                    "This source is not authorized to refresh connector capability evidence.", "source") });

        var now = DateTime.UtcNow;
        // Clears LastResultQueryAtUtc along with the new handshake. This means any result query
        // recorded earlier stops counting, and a new query has to follow this handshake before
        // activation can succeed. Values are stored trimmed.
        var updated = await _stateRepository.TryUpdateAsync(state.StateVersion, s =>
        {
            s.LastHandshakeAtUtc = now;
            s.LastResultQueryAtUtc = null;
            s.HandshakeSourceSystem = (safeHandshake.SourceSystem ?? "").Trim();
            s.HandshakeSourceInstanceId = (safeHandshake.SourceInstanceId ?? "").Trim();
            s.HandshakeResultCapability = (safeHandshake.ResultCapability ?? "").Trim();
        }, now, ct);
        // A null result from TryUpdateAsync means the StateVersion read above is stale, so nothing
        // was written.
        if (updated is null)
            return new ConnectorCapabilityObservationResult(false,
                new[] { new CalneRel.Core.Connector.ValidationError("CHANNEL_STATE_VERSION_CONFLICT",
                    "Another transition changed the operating mode concurrently; retry the handshake.",
                    "stateVersion") });
        // Audits the handshake fields as stored, that is trimmed, rather than as they were
        // received.
        await _environment.AuditAsync("CONNECTOR_CAPABILITY_HANDSHAKE_OBSERVED",
            updated.HandshakeSourceSystem, new { state.Mode },
            new { updated.HandshakeSourceSystem, updated.HandshakeSourceInstanceId,
                  updated.HandshakeResultCapability, updated.LastHandshakeAtUtc });
        return new ConnectorCapabilityObservationResult(true, Array.Empty<CalneRel.Core.Connector.ValidationError>());
    }

    public async Task ObserveResultQueryAsync(string sourceSystem, string sourceInstanceId,
        CancellationToken ct = default)
    {
        // Recording a result query is best effort: missing identity, an unauthorized source or
        // stale evidence all return quietly without any error.
        if (string.IsNullOrWhiteSpace(sourceSystem) || string.IsNullOrWhiteSpace(sourceInstanceId)) return;
        var state = await GetStateAsync(ct);
        if (!SalesChannelPolicy.IsAuthorizedExternalSource(state.Mode, state.SourceSystem,
                state.SourceInstanceId, sourceSystem, sourceInstanceId)) return;
        // Counts only if there is a stored handshake from the same source and instance (compared
        // trimmed and case-insensitively) that declared capability "1.0".
        if (state.LastHandshakeAtUtc is not { } rawHandshakeUtc
            || !Eq(sourceSystem, state.HandshakeSourceSystem)
            || !Eq(sourceInstanceId, state.HandshakeSourceInstanceId)
            || !string.Equals(state.HandshakeResultCapability, "1.0", StringComparison.Ordinal))
            return;
        var now = DateTime.UtcNow;
        // SpecifyKind relabels the stored value as UTC without shifting its ticks, so it lines up
        // with DateTime.UtcNow.
        var handshakeUtc = DateTime.SpecifyKind(rawHandshakeUtc, DateTimeKind.Utc);
        // Rejects a handshake stamped in the future as well as one older than the window. With a
        // handshake at 10:00, a query at 10:20 is ignored.
        if (now < handshakeUtc || now - handshakeUtc > HandshakeWindow) return;
        // A version conflict leaves the query unrecorded with no retry. Cancellation requested by
        // the caller is rethrown, and any other exception is absorbed, so the caller never sees a
        // failure from this recording.
        try
        {
            var updated = await _stateRepository.TryUpdateAsync(state.StateVersion, s => s.LastResultQueryAtUtc = now,
                now, ct);
            if (updated is not null)
                await _environment.AuditAsync("CONNECTOR_CANONICAL_RESULT_QUERY_OBSERVED",
                    updated.HandshakeSourceSystem, null, new { updated.LastResultQueryAtUtc });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { }
    }

    public async Task<SalesChannelTransitionResult> ActivateExternalAsync(SalesChannelActivationRequest request,
        CancellationToken ct = default)
    {
        // All environment facts and the in-flight count are read before the write, so the policy
        // judges a single snapshot.
        ArgumentNullException.ThrowIfNull(request);
        var state = await GetStateAsync(ct);
        var now = DateTime.UtcNow;
        var license = await _environment.GetLicenseFactsAsync(ct);
        var certificate = await _environment.GetCertificateFactsAsync(ct);
        var localScope = await _environment.GetLocalScopeAsync(ct);
        // The binding fingerprint is looked up for the transport the request asks for, not for any
        // transport that is already stored.
        var bindingFingerprint = await _environment.GetBindingFingerprintAsync(request.Transport, ct);
        var queued = await CountInFlightAsync(ct);
        bool handshakeOk = false, resultOk = false;
        // Without a stored handshake, both handshakeOk and resultOk stay false, and the policy
        // receives two failed checks.
        if (state.LastHandshakeAtUtc is { } rawHandshakeUtc)
        {
            var handshakeUtc = DateTime.SpecifyKind(rawHandshakeUtc, DateTimeKind.Utc);
            // The handshake must fall inside the window and must have been made by the same source
            // and instance that the request names.
            handshakeOk = now >= handshakeUtc && now - handshakeUtc <= HandshakeWindow
                && Eq(request.SourceSystem, state.HandshakeSourceSystem)
                && Eq(request.SourceInstanceId, state.HandshakeSourceInstanceId);
            if (handshakeOk && state.LastResultQueryAtUtc is { } rawResultQueryUtc)
            {
                var resultQueryUtc = DateTime.SpecifyKind(rawResultQueryUtc, DateTimeKind.Utc);
                // The result query must be at or after the handshake and at most 15 minutes old.
                // Handshake at 10:00, query at 10:05, now 10:18: passes. Query at 09:58: fails.
                resultOk = resultQueryUtc >= handshakeUtc
                    && now - resultQueryUtc <= HandshakeWindow;
            }
        }
        // Every refusal decision is left to the policy. This method only gathers the facts,
        // including the capability stored at the last handshake.
        var input = new ExternalActivationInput
        {
            CurrentMode = state.Mode,
            ActorIsAdmin = request.Actor.IsAdmin,
            FiscalIdentityConfigured = certificate.Identified,
            LicenseValid = license.Valid,
            LicenseHasConnectorModule = license.HasConnectorModule,
            CertificateValid = certificate.Valid,
            ScopeMatches = ScopeMatches(request, localScope),
            Transport = request.Transport,
            SourceSystem = request.SourceSystem,
            SourceInstanceId = request.SourceInstanceId,
            BindingConfigured = !string.IsNullOrWhiteSpace(bindingFingerprint),
            InFlightCommandCount = queued,
            HandshakeSucceeded = handshakeOk,
            ResultCapability = state.HandshakeResultCapability,
            ResultQuerySucceeded = resultOk
        };
        var errors = SalesChannelPolicy.ValidateExternalActivation(input);
        if (errors.Count > 0)
        {
            // A refusal is audited with just the error codes, and the state is returned unchanged.
            await _environment.AuditAsync("CONNECTOR_MANAGED_MODE_ACTIVATION_REFUSED", request.SourceSystem ?? "",
                new { state.Mode }, new { codes = errors.Select(e => e.Code).ToArray() }, request.Actor.UserId);
            return new SalesChannelTransitionResult(false, errors, state);
        }
        var oldMode = state.Mode;
        // The write succeeds only if StateVersion still matches what was read at the start. A
        // handshake or transition that lands in between turns the call into a conflict.
        var updated = await _stateRepository.TryUpdateAsync(state.StateVersion, s =>
        {
            s.Mode = "EXTERNAL_MANAGED";
            s.TransitionState = "NONE";
            s.SourceSystem = request.SourceSystem.Trim();
            s.SourceInstanceId = request.SourceInstanceId.Trim();
            s.Transport = request.Transport.Trim();
            // The approved scope is taken from the local installation and not from what the
            // request declared. The two have already been compared by ScopeMatches.
            s.ScopeNui = localScope.Nui;
            s.ScopeBranchId = localScope.BranchId;
            s.ScopePosId = localScope.PosId;
            s.ScopeEnvironment = localScope.Environment;
            // Copies the capability that was declared at the handshake into the row's owning
            // capability.
            s.ResultCapability = state.HandshakeResultCapability;
            s.BindingFingerprint = bindingFingerprint ?? "";
            s.EnabledAtUtc = now;
            s.EnabledByUserId = request.Actor.UserId;
            s.Reason = (request.Reason ?? "").Trim();
            s.ConsentVersion = string.IsNullOrWhiteSpace(request.ConsentVersion)
                ? CurrentConsentVersion : request.ConsentVersion.Trim();
            // Clears any emergency timestamp left over from an earlier fallback.
            s.EmergencyEnteredAtUtc = null;
        }, now, ct);
        if (updated is null) return Conflict(state);
        await _environment.AuditAsync("CONNECTOR_MANAGED_MODE_ENABLED", updated.SourceSystem,
            new { oldMode },
            new
            {
                updated.Mode,
                updated.SourceSystem,
                updated.SourceInstanceId,
                updated.Transport,
                scope = $"{updated.ScopeNui}/{updated.ScopeBranchId}/{updated.ScopePosId}/{updated.ScopeEnvironment}",
                updated.ResultCapability,
                updated.ConsentVersion,
                updated.BindingFingerprint
            }, request.Actor.UserId);
        return new SalesChannelTransitionResult(true, Array.Empty<CalneRel.Core.Connector.ValidationError>(), updated);
    }

    public async Task<SalesChannelTransitionResult> DeactivateAsync(SalesChannelActor actor, string reason,
        CancellationToken ct = default)
    {
        var state = await GetStateAsync(ct);
        // The policy receives the admin flag and the count of inbox rows that are still in flight,
        // so it can decide whether switching back is allowed.
        var errors = SalesChannelPolicy.ValidateDeactivation(actor.IsAdmin, await CountInFlightAsync(ct));
        if (errors.Count > 0) return new SalesChannelTransitionResult(false, errors, state);
        var now = DateTime.UtcNow;
        var oldMode = state.Mode;
        // Clears the handshake evidence and the binding fingerprint, so any later activation needs
        // a new handshake, a new result query and a new binding. The stored source identity and
        // scope stay as they are.
        var updated = await _stateRepository.TryUpdateAsync(state.StateVersion, s =>
        {
            s.Mode = "INTERNAL";
            s.TransitionState = "NONE";
            s.DisabledAtUtc = now;
            s.DisabledByUserId = actor.UserId;
            s.Reason = (reason ?? "").Trim();
            s.BindingFingerprint = "";
            s.EmergencyEnteredAtUtc = null;
            s.LastHandshakeAtUtc = null;
            s.LastResultQueryAtUtc = null;
            s.HandshakeSourceSystem = "";
            s.HandshakeSourceInstanceId = "";
            s.HandshakeResultCapability = "";
        }, now, ct);
        if (updated is null) return Conflict(state);
        // Audits the source from the state read before the write, together with the old mode.
        await _environment.AuditAsync("CONNECTOR_MANAGED_MODE_DISABLED", state.SourceSystem,
            new { Mode = oldMode, state.SourceSystem, state.SourceInstanceId },
            new { updated.Mode, updated.Reason }, actor.UserId);
        return new SalesChannelTransitionResult(true, Array.Empty<CalneRel.Core.Connector.ValidationError>(), updated);
    }

    public async Task<SalesChannelTransitionResult> EnterEmergencyAsync(SalesChannelActor actor, string reason,
        CancellationToken ct = default)
    {
        var state = await GetStateAsync(ct);
        // Passing the reason to the policy lets it check the reason before reason.Trim() runs in
        // the write below.
        var errors = SalesChannelPolicy.ValidateEmergencyEntry(state.Mode, actor.IsAdmin, reason,
            await CountInFlightAsync(ct));
        if (errors.Count > 0) return new SalesChannelTransitionResult(false, errors, state);
        var now = DateTime.UtcNow;
        var updated = await _stateRepository.TryUpdateAsync(state.StateVersion, s =>
        {
            s.Mode = "INTERNAL_EMERGENCY";
            s.TransitionState = "NONE";
            s.Reason = reason.Trim();
            // The entry time is stamped so that resolving the emergency can clear it again.
            s.EmergencyEnteredAtUtc = now;
        }, now, ct);
        if (updated is null) return Conflict(state);
        await _environment.AuditAsync("CONNECTOR_EMERGENCY_MODE_ENABLED", state.SourceSystem,
            new { oldMode = "EXTERNAL_MANAGED" },
            new { updated.Mode, updated.Reason, updated.EmergencyEnteredAtUtc }, actor.UserId);
        return new SalesChannelTransitionResult(true, Array.Empty<CalneRel.Core.Connector.ValidationError>(), updated);
    }

    public async Task<SalesChannelTransitionResult> ResolveEmergencyAsync(SalesChannelActor actor, bool returnToExternal,
        bool supportOverride, string reason, CancellationToken ct = default)
    {
        var state = await GetStateAsync(ct);
        // Only a row that is in emergency mode can be resolved. Any other mode is refused before
        // anything is counted.
        if (!string.Equals(state.Mode, "INTERNAL_EMERGENCY", StringComparison.Ordinal))
            return new SalesChannelTransitionResult(false,
                new[] { new CalneRel.Core.Connector.ValidationError("EMERGENCY_MODE_INVALID",
                    "The installation is not in emergency mode.", "currentMode") }, state);
        // The number of emergency-origin transactions is passed to the policy as the
        // unacknowledged work, which it weighs against supportOverride and the chosen direction.
        var unacknowledged = await _stateRepository.CountEmergencyOriginTransactionsAsync(ct);
        var errors = SalesChannelPolicy.ValidateEmergencyResolution(actor.IsAdmin, returnToExternal,
            unacknowledged, supportOverride);
        if (errors.Count > 0) return new SalesChannelTransitionResult(false, errors, state);
        var now = DateTime.UtcNow;
        var updated = await _stateRepository.TryUpdateAsync(state.StateVersion, s =>
        {
            // Returning to external keeps the stored source, binding and handshake facts. Choosing
            // internal stamps the disable time and user and clears the binding fingerprint.
            s.Mode = returnToExternal ? "EXTERNAL_MANAGED" : "INTERNAL";
            s.TransitionState = "NONE";
            s.Reason = (reason ?? "").Trim();
            s.EmergencyEnteredAtUtc = null;
            if (!returnToExternal)
            {
                s.DisabledAtUtc = now;
                s.DisabledByUserId = actor.UserId;
                s.BindingFingerprint = "";
            }
        }, now, ct);
        if (updated is null) return Conflict(state);
        await _environment.AuditAsync("CONNECTOR_EMERGENCY_MODE_RESOLVED", state.SourceSystem,
            new { Mode = "INTERNAL_EMERGENCY", unacknowledged },
            new { updated.Mode, updated.Reason }, actor.UserId);
        return new SalesChannelTransitionResult(true, Array.Empty<CalneRel.Core.Connector.ValidationError>(), updated);
    }

    public async Task<SalesChannelTransitionResult> SelectInternalOwnerAsync(SalesChannelActor actor,
        CancellationToken ct = default)
    {
        var state = await GetStateAsync(ct);
        // The admin check comes first, so a non-admin is refused even when no owner selection is
        // pending.
        if (!actor.IsAdmin)
            return new SalesChannelTransitionResult(false,
                new[] { new CalneRel.Core.Connector.ValidationError("CHANNEL_NOT_ADMINISTRATOR",
                    "Only an administrator may select the sales-channel owner.", "actor") }, state);
        // When the policy says no selection is needed, the call succeeds without writing anything,
        // so repeated calls are harmless.
        if (!SalesChannelPolicy.RequiresOwnerSelection(state.Mode))
            return new SalesChannelTransitionResult(true, Array.Empty<CalneRel.Core.Connector.ValidationError>(), state);
        var now = DateTime.UtcNow;
        var updated = await _stateRepository.TryUpdateAsync(state.StateVersion, s =>
        {
            s.Mode = "INTERNAL";
            s.TransitionState = "NONE";
            s.Reason = "Owner selection: internal POS.";
        }, now, ct);
        if (updated is null) return Conflict(state);
        await _environment.AuditAsync("CONNECTOR_OWNER_SELECTION_RESOLVED", "", new { oldMode = state.Mode },
            new { newMode = updated.Mode }, actor.UserId);
        return new SalesChannelTransitionResult(true, Array.Empty<CalneRel.Core.Connector.ValidationError>(), updated);
    }

    /// <summary>
    /// Revalidates a restored externally managed connector with the same checks as
    /// first activation: the stored source identity and canonical-result capability
    /// must still match, a fresh handshake and result query are required, and the
    /// current binding must equal the approved one.
    /// </summary>
    public async Task<SalesChannelTransitionResult> RevalidateAfterRestoreAsync(SalesChannelActor actor,
        CancellationToken ct = default)
    {
        var state = await GetStateAsync(ct);
        if (!actor.IsAdmin)
            return new SalesChannelTransitionResult(false,
                new[] { new CalneRel.Core.Connector.ValidationError("CHANNEL_NOT_ADMINISTRATOR",
                    "Only an administrator may revalidate the connection.", "actor") }, state);
        // Without a pending REVALIDATE_REQUIRED, the call succeeds without writing anything.
        if (!string.Equals(state.TransitionState, "REVALIDATE_REQUIRED", StringComparison.Ordinal))
            return new SalesChannelTransitionResult(true, Array.Empty<CalneRel.Core.Connector.ValidationError>(), state);
        if (!string.Equals(state.Mode, "EXTERNAL_MANAGED", StringComparison.Ordinal))
            return new SalesChannelTransitionResult(false,
                new[] { new CalneRel.Core.Connector.ValidationError("RESTORE_REVALIDATION_MODE_INVALID",
                    "Only a restored externally managed connector may be revalidated.", "currentMode") }, state);

        var now = DateTime.UtcNow;
        var license = await _environment.GetLicenseFactsAsync(ct);
        var certificate = await _environment.GetCertificateFactsAsync(ct);
        var localScope = await _environment.GetLocalScopeAsync(ct);
        // Looks up the binding for the transport already stored rather than for a requested one.
        var bindingFingerprint = await _environment.GetBindingFingerprintAsync(state.Transport, ct);
        bool handshakeOk = false, resultOk = false;
        if (state.LastHandshakeAtUtc is { } rawHandshakeUtc)
        {
            var handshakeUtc = DateTime.SpecifyKind(rawHandshakeUtc, DateTimeKind.Utc);
            // Stricter than activation: the handshake must come from the stored source and
            // instance and must also have declared capability "1.0".
            handshakeOk = now >= handshakeUtc && now - handshakeUtc <= HandshakeWindow
                && Eq(state.SourceSystem, state.HandshakeSourceSystem)
                && Eq(state.SourceInstanceId, state.HandshakeSourceInstanceId)
                && string.Equals(state.HandshakeResultCapability, "1.0", StringComparison.Ordinal);
            if (handshakeOk && state.LastResultQueryAtUtc is { } rawResultQueryUtc)
            {
                var resultQueryUtc = DateTime.SpecifyKind(rawResultQueryUtc, DateTimeKind.Utc);
                // Unlike activation, this also rejects a result query stamped later than the
                // current time.
                resultOk = resultQueryUtc >= handshakeUtc && now >= resultQueryUtc
                    && now - resultQueryUtc <= HandshakeWindow;
            }
        }
        var input = new ExternalActivationInput
        {
            CurrentMode = state.Mode,
            ActorIsAdmin = actor.IsAdmin,
            FiscalIdentityConfigured = certificate.Identified,
            LicenseValid = license.Valid,
            LicenseHasConnectorModule = license.HasConnectorModule,
            CertificateValid = certificate.Valid,
            ScopeMatches = Eq(state.ScopeNui, localScope.Nui) && Eq(state.ScopeBranchId, localScope.BranchId)
                && Eq(state.ScopePosId, localScope.PosId) && Eq(state.ScopeEnvironment, localScope.Environment),
            Transport = state.Transport,
            SourceSystem = state.SourceSystem,
            SourceInstanceId = state.SourceInstanceId,
            BindingConfigured = !string.IsNullOrWhiteSpace(bindingFingerprint),
            InFlightCommandCount = await CountInFlightAsync(ct),
            HandshakeSucceeded = handshakeOk,
            ResultCapability = state.HandshakeResultCapability,
            ResultQuerySucceeded = resultOk
        };
        // The list is copied so that the binding check can add its own error to the ones the
        // policy returns.
        var errors = SalesChannelPolicy.ValidateExternalActivation(input).ToList();
        // The binding has to equal the approved one after trimming, compared exactly and with case
        // sensitivity, unlike the case-insensitive Eq used elsewhere.
        if (!string.Equals((bindingFingerprint ?? "").Trim(), (state.BindingFingerprint ?? "").Trim(),
                StringComparison.Ordinal))
            errors.Add(new CalneRel.Core.Connector.ValidationError("RESTORE_BINDING_MISMATCH",
                "The restored connector binding does not match the binding approved for this external owner.",
                "binding"));
        if (errors.Count > 0)
        {
            await _environment.AuditAsync("CONNECTOR_MODE_RESTORE_REVALIDATION_REFUSED", state.SourceSystem,
                new { state.Mode, state.TransitionState },
                new { codes = errors.Select(error => error.Code).ToArray() }, actor.UserId);
            return new SalesChannelTransitionResult(false, errors, state);
        }
        // Only TransitionState is cleared. The mode and the source facts stay as they were
        // approved.
        var updated = await _stateRepository.TryUpdateAsync(state.StateVersion, s =>
            s.TransitionState = "NONE", now, ct);
        if (updated is null) return Conflict(state);
        await _environment.AuditAsync("CONNECTOR_MODE_RESTORE_REVALIDATED", state.SourceSystem,
            new { state.Mode }, new { updated.TransitionState }, actor.UserId);
        return new SalesChannelTransitionResult(true, Array.Empty<CalneRel.Core.Connector.ValidationError>(), updated);
    }

    // ── helpers ────────────────────────────────────────────────────────────
    private async Task InitializeAsync(CancellationToken ct)
    {
        var fingerprint = await _environment.GetDeviceFingerprintAsync(ct);
        // Creates the row with the policy's initial mode only if no row exists yet, and otherwise
        // returns the existing row.
        var row = await _stateRepository.InitializeIfMissingAsync(SalesChannelPolicy.InitialMode(), fingerprint,
            DateTime.UtcNow, ct);
        // Legacy normalization runs before the device check, so the verdict sees the normalized
        // mode and the fingerprint written during normalization.
        row = await NormalizeHistoricUndecidedStateAsync(row, fingerprint, ct);
        var verdict = SalesChannelPolicy.EvaluateDeviceForStartup(row.Mode, row.DeviceFingerprint, fingerprint);
        // If the device neither changed nor needs its fingerprint adopted, nothing is written.
        if (!verdict.Changed && !verdict.AdoptFingerprint) return;
        var now = DateTime.UtcNow;
        var updated = await _stateRepository.TryUpdateAsync(row.StateVersion, s =>
        {
            // On a device change, the mode chosen by the policy replaces the stored one, and the
            // binding and emergency state are cleared. The fingerprint is written in either case.
            if (verdict.Changed)
            {
                s.Mode = verdict.Mode;
                s.TransitionState = "NONE";
                s.Reason = "External mode disabled: restored/moved to a different device; re-authorization required.";
                s.BindingFingerprint = "";
                s.DisabledAtUtc = now;
                s.EmergencyEnteredAtUtc = null;
            }
            s.DeviceFingerprint = fingerprint;
        }, now, ct);
        // Only a device change that was actually written gets audited. Adopting just the
        // fingerprint is not audited, and a lost version race here is not retried.
        if (verdict.Changed && updated is not null)
            await _environment.AuditAsync("CONNECTOR_MODE_RESET_DEVICE_CHANGED", row.SourceSystem,
                new { oldMode = row.Mode }, new { updated.Mode, reason = verdict.ReasonCode });
    }

    private async Task<ConnectorOperatingState> NormalizeHistoricUndecidedStateAsync(
        ConnectorOperatingState row, string fingerprint, CancellationToken ct)
    {
        // A stored legacy "undecided" mode is reset to the internal POS with all
        // external source facts cleared; external sales need a new activation.
        if (!string.Equals(row.Mode, "LEGACY_UNDECIDED", StringComparison.Ordinal))
            return row;
        // The source is captured before the update clears it, so the audit can still name it.
        var sourceSystem = row.SourceSystem;
        var now = DateTime.UtcNow;
        var updated = await _stateRepository.TryUpdateAsync(row.StateVersion, state =>
        {
            state.Mode = "INTERNAL";
            state.TransitionState = "NONE";
            state.SourceSystem = "";
            state.SourceInstanceId = "";
            state.Transport = "";
            state.ScopeNui = "";
            state.ScopeBranchId = "";
            state.ScopePosId = "";
            state.ScopeEnvironment = "";
            state.ResultCapability = "";
            state.BindingFingerprint = "";
            state.EnabledAtUtc = null;
            state.EnabledByUserId = 0;
            state.DisabledAtUtc = now;
            state.DisabledByUserId = 0;
            state.Reason = "Historic owner-selection state normalized to internal POS; " +
                "external sales require explicit administrator activation.";
            state.ConsentVersion = "";
            state.LastHandshakeAtUtc = null;
            state.HandshakeSourceSystem = "";
            state.HandshakeSourceInstanceId = "";
            state.HandshakeResultCapability = "";
            state.LastResultQueryAtUtc = null;
            state.EmergencyEnteredAtUtc = null;
            state.DeviceFingerprint = fingerprint;
        }, now, ct);
        // If another writer won the race, the row is re-read so the caller continues with current
        // data, or with the given row if none is found.
        if (updated is null)
            return await _stateRepository.GetAsync(ct) ?? row;
        await _environment.AuditAsync("CONNECTOR_LEGACY_UNDECIDED_DEFAULTED_INTERNAL", sourceSystem,
            new { oldMode = "LEGACY_UNDECIDED" }, new { updated.Mode, reason = "LEGACY_DEFAULT_INTERNAL" });
        return updated;
    }

    /// <summary>Received AND claimed external rows both represent in-flight work at switchback.</summary>
    private async Task<int> CountInFlightAsync(CancellationToken ct)
    {
        var aggregates = await _inbox.GetStateAggregatesAsync(ct);
        // Received and Claimed rows are added up across all aggregates. With Received 3, Claimed 2
        // and Completed 10, the result is 5.
        return aggregates.Where(a => a.ProcessingState is
                "Received" or "Claimed")
            .Sum(a => a.Count);
    }

    /// <summary>
    /// All four declared scope parts must match the local scope under Eq, for example " B01 "
    /// against "b01".
    /// </summary>
    private static bool ScopeMatches(SalesChannelActivationRequest request,
        (string Nui, string BranchId, string PosId, string Environment) local)
        => Eq(request.DeclaredNui, local.Nui) && Eq(request.DeclaredBranchId, local.BranchId)
            && Eq(request.DeclaredPosId, local.PosId) && Eq(request.DeclaredEnvironment, local.Environment);

    /// <summary>
    /// Trims both sides and ignores case. A null counts as empty, so null and "  " are equal.
    /// </summary>
    private static bool Eq(string? a, string? b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the state that was read before the failed write, so the caller can see which version
    /// it had acted on.
    /// </summary>
    private static SalesChannelTransitionResult Conflict(ConnectorOperatingState state)
        => new(false, new[]
        {
            new CalneRel.Core.Connector.ValidationError("CHANNEL_STATE_VERSION_CONFLICT",
                "Another transition changed the operating mode concurrently; reload and retry.", "stateVersion")
        }, state);
}
