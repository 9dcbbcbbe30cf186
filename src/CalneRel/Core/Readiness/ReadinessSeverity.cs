namespace CalneRel.Core.Readiness;

/// <summary>
/// Severity of a readiness step. No caller in the repo names a member yet; they come with
/// SetupReadinessPolicy, which sets them.
/// </summary>
public enum ReadinessSeverity
{
    None,
    Advisory,
    Blocking,
}
