namespace CalneRel.Core.Ipc;

/// <summary>What a <see cref="SalesAgentResultQuery"/> lookup came back with.</summary>
public enum SalesAgentResultLookup
{
    Refused,
    NotYetAvailable,
    Available,
}
