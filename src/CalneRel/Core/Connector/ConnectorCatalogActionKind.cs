namespace CalneRel.Core.Connector;

/// <summary>The kind of a <see cref="ConnectorCatalogAction"/>.</summary>
public enum ConnectorCatalogActionKind
{
    Created,
    DriftDetected,
    Synced,
    SyncSkippedOperatorManaged,
    PolicyDowngraded,
}
