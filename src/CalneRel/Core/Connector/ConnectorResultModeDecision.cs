namespace CalneRel.Core.Connector;

/// <summary>
/// Outcome of checking a declared result mode against a transport: the mode to use, or the error that
/// refused it (<c>connector-v1.md</c>, "Result transport and mode").
/// </summary>
public sealed record ConnectorResultModeDecision(string? Mode, ValidationError? Error)
{
    /// <summary>
    /// Acceptance depends only on the absence of an error, not on whether a mode is set.
    /// </summary>
    public bool IsAccepted => Error is null;
}
