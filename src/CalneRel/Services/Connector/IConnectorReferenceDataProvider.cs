/*
 * Supplies a snapshot of connector reference data.
 */
using CalneRel.Core.Connector;

namespace CalneRel.Services.Connector;

public interface IConnectorReferenceDataProvider
{
    Task<ReferenceDataSnapshot> GetSnapshotAsync(CancellationToken ct = default);
}
