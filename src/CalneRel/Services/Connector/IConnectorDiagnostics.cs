namespace CalneRel.Services.Connector;

/// <summary>Safe connector diagnostics; every surface that renders paths uses fixed placeholders.</summary>
public interface IConnectorDiagnostics
{
    /// <summary>
    /// Input and report are typed so that raw paths never have to reach the caller.
    /// </summary>
    Task<ConnectorDiagnosticsReport> RunAsync(
        ConnectorDiagnosticsInput input,
        CancellationToken ct = default);
}
