namespace CalneRel.Core.Readiness;

/// <summary>One ordered readiness check row.</summary>
public sealed record ReadinessStep(
    string Key,
    ReadinessGroup Group,
    ReadinessState State,
    ReadinessSeverity Severity,
    string? Route,
    string DetailKey);
