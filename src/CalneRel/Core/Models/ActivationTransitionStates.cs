namespace CalneRel.Core.Models;

/// <summary>Persisted sales-channel transition states (<c>ConnectorOperatingState.TransitionState</c>).</summary>
public static class ActivationTransitionStates
{
    public const string RevalidateRequired = "REVALIDATE_REQUIRED";
}
