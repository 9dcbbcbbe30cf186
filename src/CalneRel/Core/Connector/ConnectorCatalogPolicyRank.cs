namespace CalneRel.Core.Connector;

/// <summary>
/// Catalog policies in order of strength; <see cref="ConnectorCatalogPolicy.Effective"/> compares
/// them by their numeric value, and the lower one wins.
/// </summary>
public enum ConnectorCatalogPolicyRank
{
    None = 0,
    CreateIfMissing = 1,
    SyncIfErpManaged = 2,
}
