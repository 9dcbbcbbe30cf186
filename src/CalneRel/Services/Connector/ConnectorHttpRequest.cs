namespace CalneRel.Services.Connector;

/// <summary>
/// A transport-neutral view of one already-parsed HTTP request.
/// </summary>
public sealed record ConnectorHttpRequest(
    string Method,
    string Path,
    string? ContentType,
    long ContentLength,
    IReadOnlyDictionary<string, string> Headers,
    byte[] Body,
    bool IsLoopback,
    string RemoteEndpoint);
