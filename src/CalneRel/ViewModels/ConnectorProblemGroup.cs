using CalneRel.Services.Connector;

namespace CalneRel.ViewModels;

/// <summary>
/// One category group of connector problems with its localized texts and display data.
/// </summary>
public sealed class ConnectorProblemGroup
{
    public ConnectorProblemCategory Category { get; init; }
    public ConnectorHealthState State { get; init; }
    public string Title { get; init; } = "";
    public string Explanation { get; init; } = "";
    public string RecommendedAction { get; init; } = "";
    public int Count { get; init; }
    public bool IsActionable { get; init; }
    public string AccentColorKey { get; init; } = "OnSurfaceVariant";
}
