/*
 * Observes connector capability handshakes and returns an observation result. It also observes
 * result queries keyed by source system and instance id, which return nothing.
 */
using CalneRel.Core.Connector;

namespace CalneRel.Services.Connector;

public interface IConnectorCapabilityObserver
{
    Task<ConnectorCapabilityObservationResult> ObserveHandshakeAsync(
        ConnectorCapabilityHandshake handshake, CancellationToken ct = default);

    Task ObserveResultQueryAsync(
        string sourceSystem, string sourceInstanceId, CancellationToken ct = default);
}
