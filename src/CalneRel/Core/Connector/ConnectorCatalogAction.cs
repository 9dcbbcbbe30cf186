namespace CalneRel.Core.Connector;

/// <summary>One catalog change (or non-change) the connector made for a command line.</summary>
public sealed record ConnectorCatalogAction(
    ConnectorCatalogActionKind Kind,
    string? LineId,
    string? Code,
    string? Detail = null);
