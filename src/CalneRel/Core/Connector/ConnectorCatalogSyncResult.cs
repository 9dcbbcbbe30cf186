using System.Collections.Concurrent;
using System.Text.Json;

namespace CalneRel.Core.Connector;

/// <summary>What a catalog sync resolved: a product id per line id, and the actions it took.</summary>
public sealed record ConnectorCatalogSyncResult(
    IReadOnlyDictionary<string, int> ProductIdsByLineId,
    IReadOnlyList<ConnectorCatalogAction> Actions)
{
    /// <summary>
    /// Shared instance with no lines resolved and no actions taken; callers must not try to mutate
    /// it.
    /// </summary>
    public static readonly ConnectorCatalogSyncResult Empty = new(
        new Dictionary<string, int>(StringComparer.Ordinal),
        Array.Empty<ConnectorCatalogAction>());
}
