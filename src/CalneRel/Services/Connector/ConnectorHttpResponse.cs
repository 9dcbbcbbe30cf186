namespace CalneRel.Services.Connector;

/// <summary>
/// The result of one inbound HTTP attempt: status code, outcome and JSON body.
/// </summary>
public sealed record ConnectorHttpResponse(int StatusCode, string Outcome, string Json);
