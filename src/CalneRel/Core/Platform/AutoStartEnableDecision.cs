namespace CalneRel.Core.Platform;

/// <summary>Whether auto-start may be turned on (<see cref="WindowsAutoStartPolicy.EvaluateEnable"/>).</summary>
public enum AutoStartEnableDecision
{
    Allow,
    NoPath,
    MissingExe,
    DevBuildBlocked,
}
