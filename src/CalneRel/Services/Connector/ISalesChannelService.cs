/*
 * Defines the sales-channel lifecycle: reading the operating state, deciding per origin, and
 * moving between external, emergency, internal-owner and deactivated modes. Every transition
 * returns a SalesChannelTransitionResult. All transitions except external activation take a
 * SalesChannelActor, and three of them also take a reason.
 */
#nullable enable
using CalneRel.Core.Connector;
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

public interface ISalesChannelService
{
    Task<ConnectorOperatingState> GetStateAsync(CancellationToken ct = default);
    Task<SalesChannelDecision> DecideAsync(SalesChannelOrigin origin, CancellationToken ct = default);
    Task<SalesChannelTransitionResult> ActivateExternalAsync(SalesChannelActivationRequest request, CancellationToken ct = default);
    Task<SalesChannelTransitionResult> DeactivateAsync(SalesChannelActor actor, string reason, CancellationToken ct = default);
    Task<SalesChannelTransitionResult> EnterEmergencyAsync(SalesChannelActor actor, string reason, CancellationToken ct = default);
    /// <summary>
    /// The returnToExternal and supportOverride flags are passed separately, so a caller sets where
    /// emergency resolution leads independently of the override.
    /// </summary>
    Task<SalesChannelTransitionResult> ResolveEmergencyAsync(SalesChannelActor actor, bool returnToExternal, bool supportOverride, string reason, CancellationToken ct = default);
    Task<SalesChannelTransitionResult> SelectInternalOwnerAsync(SalesChannelActor actor, CancellationToken ct = default);
    Task<SalesChannelTransitionResult> RevalidateAfterRestoreAsync(SalesChannelActor actor, CancellationToken ct = default);
    /// <summary>
    /// Returns a plain count, with no breakdown, of work tied to the emergency origin.
    /// </summary>
    Task<int> CountEmergencyOriginWorkAsync(CancellationToken ct = default);
}
