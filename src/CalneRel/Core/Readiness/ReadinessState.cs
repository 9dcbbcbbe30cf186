namespace CalneRel.Core.Readiness;

/// <summary>
/// State of one readiness step. <see cref="SetupReadinessSummary"/> stores it by name, so the names
/// are persisted values.
/// </summary>
public enum ReadinessState
{
    Ok,
    Missing,
    Unknown,
}
