/*
 * Connector HTTP entry points: a configuration check, a preflight, handlers for sale and handshake
 * requests, and a handler for result queries by message id.
 */
namespace CalneRel.Services.Connector;

public interface IConnectorHttpIntake
{
    Task<bool> IsConfiguredAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes no body, only method, content type, declared length and headers, so it can run before
    /// the body is read.
    /// </summary>
    Task<ConnectorHttpResponse> PreflightAsync(
        string method,
        string? contentType,
        long declaredContentLength,
        IReadOnlyDictionary<string, string> headers,
        CancellationToken ct = default);

    Task<ConnectorHttpResponse> HandleSaleAsync(
        ConnectorHttpRequest request,
        CancellationToken ct = default);

    Task<ConnectorHttpResponse> HandleHandshakeAsync(
        ConnectorHttpRequest request,
        CancellationToken ct = default);

    Task<ConnectorHttpResponse> HandleResultQueryAsync(
        string messageId,
        IReadOnlyDictionary<string, string> headers,
        CancellationToken ct = default);
}
