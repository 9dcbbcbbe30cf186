using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;

namespace CalneRel.Services.Identity;

// Every call to the Identity Server goes through the client this mints, so the
// base URL and the certificate policy are set in one place.
//
// The base URL is not fixed in code: `IdentityRuntimeOptions` carries it.
public interface IPlanetIdentityHttpClientFactory
{
    HttpClient Create();
}

public sealed class PlanetIdentityHttpClientFactory : IPlanetIdentityHttpClientFactory
{
    private readonly IdentityRuntimeOptions _options;

    public PlanetIdentityHttpClientFactory(IdentityRuntimeOptions options)
    {
        _options = options;
    }

    public HttpClient Create()
    {
        var handler = new HttpClientHandler
        {
            // Certificate revocation is never relaxed.
            CheckCertificateRevocationList = true,
        };

        var client = new HttpClient(handler)
        {
            BaseAddress = new Uri(_options.BaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(Math.Clamp(_options.TimeoutSeconds, 5, 60)),
        };

        client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "MimeNia-Identity/1.0");
        return client;
    }
}

// Central configuration for talking to the Planet Identity Server. The base URL
// is injected, not hardcoded. It only counts as fully configured with an https
// base URL and at least one trusted signing key.
public sealed class IdentityRuntimeOptions
{
    public bool Enabled { get; set; }
    public string BaseUrl { get; set; } = "";
    public int TimeoutSeconds { get; set; } = 20;

    /// <summary>True when at least one trusted signing key is available.</summary>
    public bool HasTrustedSigningKeys => Core.Identity.IdentitySigningKeys.HasAnyTrustedKey;

    /// <summary>
    /// Requires an absolute https URL and at least one trusted signing key; a blank, relative or
    /// http URL makes this false.
    /// </summary>
    public bool IsFullyConfigured =>
        Uri.TryCreate(BaseUrl?.Trim(), UriKind.Absolute, out var uri)
        && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
        && HasTrustedSigningKeys;

    /// <summary>
    /// Build the pure-core options from this runtime configuration. An empty base
    /// URL is passed on as an empty string, never as null.
    /// </summary>
    public Core.Identity.IdentityFeatureOptions ToFeatureOptions() =>
        new()
        {
            Enabled = Enabled,
            BaseUrl = BaseUrl ?? "",
            HasTrustedSigningKeys = HasTrustedSigningKeys,
            IsReleaseBuild = IsReleaseBuild,
            RequireStrictCloudCutover = RequireStrictCloudCutover,
        };

    /// <summary>The decision the feature gate makes for these options.</summary>
    public Core.Identity.IdentityFeatureDecision Decide() =>
        Core.Identity.IdentityFeatureGate.Decide(ToFeatureOptions());

    public bool IsReleaseBuild { get; set; } = true;
    public bool RequireStrictCloudCutover { get; set; } = true;
}

// The HTTP client surface the app talks to. Base URL comes from
// `IPlanetIdentityHttpClientFactory`; it is never hardcoded here. Requests that
// start a flow carry an Idempotency-Key.
//
// Transport security: Certificate Revocation List checking, no
// certificate-validation callback, no weakened TLS, and a bounded timeout set
// by the factory. Server error bodies are mapped to a stable error code and
// correlation id at the edge; the UI never sees raw response text.
public interface IPlanetIdentityClient
{
    Task<IdentityClientResult<AdminEnrollmentStartedDto>> StartAdminEnrollmentAsync(
        AdminEnrollmentRequestDto request,
        string idempotencyKey,
        CancellationToken ct = default);

    Task<IdentityClientResult<ResendAcceptedDto>> ResendEnrollmentOtpAsync(
        string enrollmentId,
        ResendRequestDto request,
        CancellationToken ct = default);

    Task<IdentityClientResult<SignedGrantResponseDto>> VerifyEnrollmentAsync(
        string enrollmentId,
        OtpVerifyRequestDto request,
        CancellationToken ct = default);

    Task<IdentityClientResult<NeutralAcceptedDto>> RequestPasswordResetAsync(
        PasswordResetRequestDto request,
        string idempotencyKey,
        CancellationToken ct = default);

    Task<IdentityClientResult<ResendAcceptedDto>> ResendPasswordResetOtpAsync(
        string resetId,
        ResendRequestDto request,
        CancellationToken ct = default);

    Task<IdentityClientResult<SignedGrantResponseDto>> VerifyPasswordResetAsync(
        string resetId,
        OtpVerifyRequestDto request,
        CancellationToken ct = default);

    Task<IdentityClientResult<object>> ConsumeGrantAsync(
        string jti,
        GrantConsumeRequestDto request,
        CancellationToken ct = default);
}

/// <summary>
/// Every outcome, including transport and parse failures, is returned as an IdentityClientResult;
/// only cancellation by the caller's own token escapes as an exception.
/// </summary>
public sealed class PlanetIdentityClient : IPlanetIdentityClient
{
    // snake_case to match the server's JSON.
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly IPlanetIdentityHttpClientFactory _factory;

    public PlanetIdentityClient(IPlanetIdentityHttpClientFactory factory)
    {
        _factory = factory;
    }

    public Task<IdentityClientResult<AdminEnrollmentStartedDto>> StartAdminEnrollmentAsync(
        AdminEnrollmentRequestDto request, string idempotencyKey, CancellationToken ct = default)
        => SendAsync<AdminEnrollmentStartedDto>(HttpMethod.Post, "enrollments", request, idempotencyKey, ct);

    public Task<IdentityClientResult<ResendAcceptedDto>> ResendEnrollmentOtpAsync(
        string enrollmentId, ResendRequestDto request, CancellationToken ct = default)
        => SendAsync<ResendAcceptedDto>(HttpMethod.Post, $"enrollments/{Uri.EscapeDataString(enrollmentId)}/resend", request, null, ct);

    public Task<IdentityClientResult<SignedGrantResponseDto>> VerifyEnrollmentAsync(
        string enrollmentId, OtpVerifyRequestDto request, CancellationToken ct = default)
        => SendAsync<SignedGrantResponseDto>(HttpMethod.Post, $"enrollments/{Uri.EscapeDataString(enrollmentId)}/verify", request, null, ct);

    public Task<IdentityClientResult<NeutralAcceptedDto>> RequestPasswordResetAsync(
        PasswordResetRequestDto request, string idempotencyKey, CancellationToken ct = default)
        => SendAsync<NeutralAcceptedDto>(HttpMethod.Post, "password-resets", request, idempotencyKey, ct);

    public Task<IdentityClientResult<ResendAcceptedDto>> ResendPasswordResetOtpAsync(
        string resetId, ResendRequestDto request, CancellationToken ct = default)
        => SendAsync<ResendAcceptedDto>(HttpMethod.Post, $"password-resets/{Uri.EscapeDataString(resetId)}/resend", request, null, ct);

    public Task<IdentityClientResult<SignedGrantResponseDto>> VerifyPasswordResetAsync(
        string resetId, OtpVerifyRequestDto request, CancellationToken ct = default)
        => SendAsync<SignedGrantResponseDto>(HttpMethod.Post, $"password-resets/{Uri.EscapeDataString(resetId)}/verify", request, null, ct);

    public Task<IdentityClientResult<object>> ConsumeGrantAsync(
        string jti, GrantConsumeRequestDto request, CancellationToken ct = default)
        => SendAsync<object>(HttpMethod.Post, $"grants/{Uri.EscapeDataString(jti)}/consume", request, null, ct);

    private async Task<IdentityClientResult<T>> SendAsync<T>(
        HttpMethod method, string relative, object? body, string? idempotencyKey, CancellationToken ct)
    {
        try
        {
            // A fresh client and handler are created per request and disposed with it, so a
            // changed base URL or timeout takes effect on the next call.
            using var client = _factory.Create();
            using var req = new HttpRequestMessage(method, relative);
            // Blank keys are skipped, so only the two flow-starting calls, which pass a key, send
            // the header; the resend, verify and consume calls always pass null.
            if (!string.IsNullOrWhiteSpace(idempotencyKey))
            {
                req.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
            }

            if (body != null)
            {
                var json = JsonSerializer.Serialize(body, JsonOpts);
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            // A timeout from HttpClient.Timeout surfaces as OperationCanceledException; the filter
            // below reports it as identity.timeout only when the caller's token was not cancelled,
            // so a caller's own cancellation propagates instead of becoming an error result.
            using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return await ReadErrorAsync<T>(resp, ct).ConfigureAwait(false);
            }

            // 204 has no body to read, so Value stays default; reading JSON from it would throw
            // and be misreported as an outage.
            if (resp.StatusCode == HttpStatusCode.NoContent)
            {
                return new IdentityClientResult<T> { Ok = true, HttpStatus = 204 };
            }

            // For ConsumeGrantAsync T is object, so any JSON body is accepted as a JsonElement
            // without a shape check.
            var value = await resp.Content.ReadFromJsonAsync<T>(JsonOpts, ct).ConfigureAwait(false);
            return new IdentityClientResult<T>
            {
                Ok = true,
                Value = value,
                HttpStatus = (int)resp.StatusCode,
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Fail<T>("identity.timeout");
        }
        catch (HttpRequestException e)
        {
            // A certificate/authentication failure or a refused connection looks
            // like a network error to .NET, but something was reached and said no,
            // so it is reported apart from being offline.
            return Fail<T>(ReachedSomethingThatSaidNo(e) ? "identity.not_reached" : "identity.offline");
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // Deserialisation / unexpected shape: surface a generic outage, not a
            // leaked exception type.
            return Fail<T>("identity.server_outage");
        }
    }

    /// <summary>
    /// True for a TLS/authentication failure or a refused connection anywhere in the chain, since
    /// both mean a host answered and declined.
    /// </summary>
    private static bool ReachedSomethingThatSaidNo(Exception error)
    {
        static bool Matches(Exception? e) =>
            e is AuthenticationException
            || (e is SocketException s && s.SocketErrorCode == SocketError.ConnectionRefused);

        // Walks the whole InnerException chain because the AuthenticationException or
        // SocketException is usually wrapped one or more levels below the HttpRequestException.
        for (var current = error; current != null; current = current.InnerException)
        {
            if (Matches(current))
            {
                return true;
            }
        }

        return false;
    }

    private static async Task<IdentityClientResult<T>> ReadErrorAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        var status = (int)resp.StatusCode;
        IdentityErrorDto? body = null;

        try
        {
            // Only JSON media types are parsed, so an HTML proxy or gateway page is never fed to
            // the deserializer; any parse failure leaves body null and the bare status code
            // decides the error code.
            if (resp.Content.Headers.ContentType?.MediaType is "application/json"
                or "application/problem+json")
            {
                body = await resp.Content.ReadFromJsonAsync<IdentityErrorDto>(JsonOpts, ct).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            body = null;
        }

        // No safe JSON body (empty edge rejection, proxy page, gateway)? Fall back
        // on the bare status code, so those cases never surface as "offline".
        var code = string.IsNullOrWhiteSpace(body?.Code)
            ? MapBodylessStatus(resp.StatusCode)
            : body.Code.Trim();

        // A server-supplied RetryAfterSeconds wins over the Retry-After header; only the header's
        // delta form is used, rounded up, so 1.2 seconds becomes 2 and a retry is never scheduled
        // early. A date-form header is ignored.
        int? retryAfter = body?.RetryAfterSeconds;
        if (retryAfter is null && resp.Headers.RetryAfter?.Delta is { } delta)
        {
            retryAfter = (int)Math.Ceiling(delta.TotalSeconds);
        }

        return new IdentityClientResult<T>
        {
            Ok = false,
            ErrorCode = code,
            HttpStatus = status,
            CorrelationId = string.IsNullOrWhiteSpace(body?.CorrelationId) ? null : body.CorrelationId,
            RetryAfterSeconds = retryAfter,
        };
    }

    // With no body there is no code to map, so go by status. Server errors are
    // an outage, 408 a timeout, 429 rate limiting; any other refusal stays
    // "not_reached".
    private static string MapBodylessStatus(HttpStatusCode status) => (int)status switch
    {
        >= 500 => "identity.server_outage",
        408 => "identity.timeout",
        429 => "identity.rate_limited",
        _ => "identity.not_reached",
    };

    /// <summary>
    /// Used for failures before any response exists, so HttpStatus is left null.
    /// </summary>
    private static IdentityClientResult<T> Fail<T>(string code, int? status = null) =>
        new() { Ok = false, ErrorCode = code, HttpStatus = status };
}

// ----- Result and wire DTOs ------------------------------------------------

public sealed class IdentityClientResult<T>
{
    public bool Ok { get; init; }
    public T? Value { get; init; }
    public string? ErrorCode { get; init; }
    public int? HttpStatus { get; init; }
    public string? CorrelationId { get; init; }
    public int? RetryAfterSeconds { get; init; }
}

public sealed class AdminEnrollmentRequestDto
{
    public string Email { get; set; } = "";
    public InstallationRegistrationDto Installation { get; set; } = new();
}

public sealed class InstallationRegistrationDto
{
    public string PlanetInstallationId { get; set; } = "";
    public string PublicKeySpkiB64 { get; set; } = "";
    public string Platform { get; set; } = "";
    public string? AppVersion { get; set; }
}

public sealed class IdentityErrorDto
{
    public string? Code { get; set; }
    public string? CorrelationId { get; set; }
    public int? RetryAfterSeconds { get; set; }
}

public sealed class AdminEnrollmentStartedDto
{
    public string EnrollmentId { get; set; } = "";
    public string PlanetAccountId { get; set; } = "";
    public string PlanetInstallationId { get; set; } = "";
    public string ChallengeNonce { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? NextResendAt { get; set; }
}

public sealed class ResendRequestDto
{
    public InstallationProofDto InstallationProof { get; set; } = new();
}

public sealed class ResendAcceptedDto
{
    public bool Accepted { get; set; }
    public DateTimeOffset? NextResendAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
}

public sealed class OtpVerifyRequestDto
{
    public string Otp { get; set; } = "";
    public InstallationProofDto InstallationProof { get; set; } = new();
}

public sealed class InstallationProofDto
{
    public string Nonce { get; set; } = "";
    /// <summary>
    /// DateTime rather than DateTimeOffset, so the serialized offset depends on the value's Kind.
    /// </summary>
    public DateTime SignedAt { get; set; }
    public string SignatureDerB64 { get; set; } = "";
}

public sealed class PasswordResetRequestDto
{
    public string Email { get; set; } = "";
    public string PlanetInstallationId { get; set; } = "";
    public string LocalUsername { get; set; } = "";
    public InstallationProofDto InstallationProof { get; set; } = new();
}

public sealed class SignedGrantResponseDto
{
    public string Grant { get; set; } = "";
}

public sealed class NeutralAcceptedDto
{
    public bool Accepted { get; set; }
    public string ResetId { get; set; } = "";
    public DateTimeOffset? NextResendAt { get; set; }
}

public sealed class GrantConsumeRequestDto
{
    public string PlanetInstallationId { get; set; } = "";
    public string Purpose { get; set; } = "";
    public string? LocalUsername { get; set; }
    public InstallationProofDto InstallationProof { get; set; } = new();
}
