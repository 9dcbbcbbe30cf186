namespace CalneRel.Services.Connector;

/// <summary>One problem-summary item: its category and health state, how many
/// items fall under it, the resource keys of its display text, its accent color
/// key and whether the operator can act on it.</summary>
public readonly record struct ConnectorProblemItem(
    ConnectorProblemCategory Category,
    ConnectorHealthState State,
    int Count,
    ConnectorProblemGuidance Guidance,
    string AccentColorKey,
    bool IsActionable);
