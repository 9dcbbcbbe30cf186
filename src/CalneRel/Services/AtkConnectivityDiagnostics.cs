/*
 * Checks whether the ATK fiscal endpoint can be reached and reports the first stage that fails.
 * TestAsync picks a base URL from the fiscal channel and an optional override, resolves its host
 * through DNS, then sends one GET with a 15-second limit. Each outcome is converted to a status
 * value with a short detail string. Cancellation by the caller is rethrown rather than turned into
 * a result, and HasInner finds TLS and socket errors inside wrapped exceptions.
 */
using System.Net.Sockets;
using CalneRel.Core;
using CalneRel.Core.Audit;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

/// <summary>
/// Result of an ATK connectivity check.
/// </summary>
public sealed record AtkConnectivityResult(
    AtkConnectivityStatus Status,
    string Environment,
    string BaseUrl,
    string Detail);

/// <summary>
/// Minimal DNS/TLS/HTTP reachability diagnostics for the ATK endpoint.
/// Connectivity hint only; not a validity gate.
/// </summary>
public sealed class AtkConnectivityDiagnostics : IAtkConnectivityDiagnostics
{
    const string TestBaseUrl = "https://fiskalizimi-test.atk-ks.org";
    const string ProdBaseUrl = "https://fiskalizimi.atk-ks.org";

    readonly IAtkHttpClientFactory _httpFactory;
    readonly IPreferencesService _preferences;

    public AtkConnectivityDiagnostics(IAtkHttpClientFactory httpFactory, IPreferencesService preferences)
    {
        _httpFactory = httpFactory;
        _preferences = preferences;
    }

    public async Task<AtkConnectivityResult> TestAsync(CancellationToken ct = default)
    {
        var env = FiscalArtifactChannel.Current;
        // The prefix match ignores case, so both "Production" and "prod" select the production
        // host and skip the override lookup.
        bool isProd = env.StartsWith("Prod", StringComparison.OrdinalIgnoreCase);
        // Outside production a build that honours the ATK endpoint override tests the endpoint it points at.
        var overrideUrl = isProd ? null : await _preferences.GetAsync(AtkEndpointOverride.PreferenceKey, string.Empty);
        var baseUrl = AtkEndpointOverride.CompiledIn && !string.IsNullOrWhiteSpace(overrideUrl)
            ? overrideUrl.Trim().TrimEnd('/')
            : isProd ? ProdBaseUrl : TestBaseUrl;
        var host = new Uri(baseUrl).Host;

        try
        {
            // Resolving DNS first lets a name failure be reported as DnsFailure before any
            // connection attempt.
            var addresses = await System.Net.Dns.GetHostAddressesAsync(host, ct);
            if (addresses.Length == 0)
                return new AtkConnectivityResult(AtkConnectivityStatus.DnsFailure, env, baseUrl, "No addresses for " + host);
        }
        catch (OperationCanceledException)
        {
            // The caller's cancellation is rethrown so it is not reported as a DNS failure by the
            // general catch below.
            throw;
        }
        catch (SocketException dns)
        {
            return new AtkConnectivityResult(AtkConnectivityStatus.DnsFailure, env, baseUrl, $"DNS: {dns.SocketErrorCode}");
        }
        catch (Exception ex)
        {
            return new AtkConnectivityResult(AtkConnectivityStatus.DnsFailure, env, baseUrl, "DNS: " + ex.Message);
        }

        try
        {
            // Linked timeout: shorter than the caller's token but still observes it,
            // so user cancellation isn't reported as a timeout.
            using var client = _httpFactory.Create();
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(15));
            // The call returns once headers arrive, so the response body is never downloaded.
            using var response = await client.GetAsync(
                baseUrl + "/",
                HttpCompletionOption.ResponseHeadersRead,
                timeoutCts.Token);
            // Any status code counts as reachable, since a response proves DNS, TCP and TLS
            // worked; for example, a 404 gives the detail "HTTP 404".
            return new AtkConnectivityResult(
                AtkConnectivityStatus.Reachable, env, baseUrl,
                $"HTTP {(int)response.StatusCode}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new AtkConnectivityResult(AtkConnectivityStatus.Timeout, env, baseUrl, "Timed out (15s)");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (HasInner<System.Security.Authentication.AuthenticationException>(ex))
        {
            return new AtkConnectivityResult(AtkConnectivityStatus.TlsFailure, env, baseUrl, "TLS handshake / pin rejected");
        }
        catch (Exception ex) when (HasInner<SocketException>(ex, out var sock))
        {
            // HostNotFound at socket level is still a name-resolution problem, so it maps to
            // DnsFailure; other socket errors mean the connection failed.
            var status = sock.SocketErrorCode == SocketError.HostNotFound
                ? AtkConnectivityStatus.DnsFailure
                : AtkConnectivityStatus.ConnectFailure;
            return new AtkConnectivityResult(status, env, baseUrl, $"Socket: {sock.SocketErrorCode}");
        }
        catch (Exception ex)
        {
            return new AtkConnectivityResult(AtkConnectivityStatus.Error, env, baseUrl, ex.Message);
        }
    }

    static bool HasInner<T>(Exception ex) where T : Exception
        => HasInner<T>(ex, out _);

    static bool HasInner<T>(Exception ex, out T found) where T : Exception
    {
        // The chain is walked from the outermost exception inward and returns the first match.
        // When nothing matches, found is null and the method returns false.
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is T t)
            {
                found = t;
                return true;
            }
        }

        found = null!;
        return false;
    }
}
