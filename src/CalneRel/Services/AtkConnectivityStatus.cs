namespace CalneRel.Services;

/// <summary>
/// Outcome class of an ATK connectivity check (<see cref="AtkConnectivityDiagnostics"/>).
/// </summary>
public enum AtkConnectivityStatus
{
    Reachable,
    DnsFailure,
    TlsFailure,
    Timeout,
    ConnectFailure,
    Error,
}
