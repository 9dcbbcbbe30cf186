/*
 * Posts JSON bodies to two relative paths under the configured base and turns every response into
 * a ControlClientResult. Both public calls go through SendAsync. With no valid configuration it
 * fails before any network use. Otherwise it builds one client from the factory, sends one POST,
 * and reads a success body with the same snake_case options. A non-success status goes through
 * ReadErrorAsync, which prefers the server's own error code over one derived from the status.
 * Exceptions are mapped to fixed codes by type: timeout, not reached, offline or server outage.
 */
#nullable enable
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;

namespace CalneRel.Services.Control;

/// <summary>
/// The control service's HTTP client, shaped like PlanetIdentityClient: snake_case JSON, a fresh
/// client per call from <see cref="IPlanetControlHttpClientFactory"/>, and every outcome returned as
/// a <see cref="ControlClientResult{T}"/> with a stable code; only the caller's own cancellation
/// escapes as an exception.
/// </summary>
public sealed class PlanetControlClient : IPlanetControlClient
{
    /// <summary>
    /// Used for both directions: BundleSizeBytes is written as bundle_size_bytes, and a response
    /// field such as upload_url fills UploadUrl. Null properties are left out of request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly IPlanetControlHttpClientFactory _factory;
    private readonly ControlRuntimeOptions _options;

    public PlanetControlClient(IPlanetControlHttpClientFactory factory, ControlRuntimeOptions options)
    {
        _factory = factory;
        _options = options;
    }

    public bool IsConfigured => _options.IsConfigured;

    public Task<ControlClientResult<DeviceCheckinAcceptedDto>> SubmitDeviceCheckinAsync(
        DeviceCheckinRequestDto request, CancellationToken ct = default)
        => SendAsync<DeviceCheckinAcceptedDto>("device-checkins", request, ct);

    public Task<ControlClientResult<SupportUploadGrantDto>> RequestSupportUploadAsync(
        SupportUploadRequestDto request, CancellationToken ct = default)
        => SendAsync<SupportUploadGrantDto>("support-uploads", request, ct);

    /// <summary>
    /// The relative path has no leading slash and the base address always ends in "/", so a base
    /// whose path ends in a segment such as "/api" resolves requests under that segment instead of
    /// replacing it.
    /// </summary>
    private async Task<ControlClientResult<T>> SendAsync<T>(string relative, object body, CancellationToken ct)
    {
        if (!IsConfigured)
        {
            return Fail<T>("control.not_configured");
        }

        try
        {
            using var client = _factory.Create();
            using var req = new HttpRequestMessage(HttpMethod.Post, relative)
            {
                Content = new StringContent(JsonSerializer.Serialize(body, JsonOpts), Encoding.UTF8, "application/json"),
            };
            using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return await ReadErrorAsync<T>(resp, ct).ConfigureAwait(false);
            }

            var value = await resp.Content.ReadFromJsonAsync<T>(JsonOpts, ct).ConfigureAwait(false);
            // Value can be null when the body is JSON null. The status is kept on success as well.
            return new ControlClientResult<T> { Ok = true, Value = value, HttpStatus = (int)resp.StatusCode };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // HttpClient's own Timeout surfaces as a cancellation while the caller's token is not
            // cancelled, and the filter maps exactly that case to a timeout.
            return Fail<T>("control.timeout");
        }
        catch (HttpRequestException e)
        {
            // A TLS refusal or a refused connection means something answered and said no.
            return Fail<T>(ReachedSomethingThatSaidNo(e) ? "control.not_reached" : "control.offline");
        }
        catch (Exception)
        {
            // Anything else lands here, including a success body that is not valid JSON for T.
            return Fail<T>("control.server_outage");
        }
    }

    private static bool ReachedSomethingThatSaidNo(Exception error)
    {
        // The socket or TLS error can be wrapped one or more levels deep, so the whole
        // InnerException chain is walked.
        for (var current = error; current != null; current = current.InnerException)
        {
            if (current is AuthenticationException
                || (current is SocketException s && s.SocketErrorCode == SocketError.ConnectionRefused))
            {
                return true;
            }
        }

        return false;
    }

    private static async Task<ControlClientResult<T>> ReadErrorAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        ControlErrorDto? body = null;
        try
        {
            // Only JSON bodies are read. An HTML error page or a malformed JSON body leaves body
            // null, and the code then comes from the status alone.
            if (resp.Content.Headers.ContentType?.MediaType is "application/json" or "application/problem+json")
            {
                body = await resp.Content.ReadFromJsonAsync<ControlErrorDto>(JsonOpts, ct).ConfigureAwait(false);
            }
        }
        catch
        {
            body = null;
        }

        // Without a server code, statuses map in order: any 5xx gives server_outage; then 408, 410
        // and 429 get their own codes; anything else, such as 404 or 403, gives not_reached. A
        // server code is trimmed and used as sent.
        var code = string.IsNullOrWhiteSpace(body?.Code)
            ? (int)resp.StatusCode switch
            {
                >= 500 => "control.server_outage",
                408 => "control.timeout",
                410 => "control.endpoint_retired",
                429 => "control.rate_limited",
                _ => "control.not_reached",
            }
            : body.Code.Trim();

        return new ControlClientResult<T>
        {
            Ok = false,
            ErrorCode = code,
            HttpStatus = (int)resp.StatusCode,
            CorrelationId = string.IsNullOrWhiteSpace(body?.CorrelationId) ? null : body.CorrelationId,
        };
    }

    /// <summary>
    /// No HttpStatus is set here, so for these failures a caller's status check, such as the 410
    /// test in DeviceCheckinService, sees null.
    /// </summary>
    private static ControlClientResult<T> Fail<T>(string code) => new() { Ok = false, ErrorCode = code };

    private sealed class ControlErrorDto
    {
        public string? Code { get; set; }
        public string? CorrelationId { get; set; }
    }
}
