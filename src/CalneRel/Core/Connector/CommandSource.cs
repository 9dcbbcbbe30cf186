namespace CalneRel.Core.Connector;

/// <summary>
/// Identifies where a command came from; System is kept as text, not an enum, so new systems need
/// no contract change.
/// </summary>
public sealed record CommandSource
{
    public string System { get; init; }       // "CRM", "ERP", "POS"  (enum jako string wire-friendly)
    public string InstanceId { get; init; }
    public string DocumentId { get; init; }
}
