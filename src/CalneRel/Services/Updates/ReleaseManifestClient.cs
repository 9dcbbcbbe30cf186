using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Authentication;
using CalneRel.Core.Updates;

namespace CalneRel.Services.Updates;

/// <summary>The outcome of one fetch. Never throws for network reasons.</summary>
public sealed record ManifestFetch
{
    public required bool Ok { get; init; }
    public byte[]? Bytes { get; init; }

    /// <summary>Stable result code when <see cref="Ok"/> is false.</summary>
    public string? Code { get; init; }

    public static ManifestFetch Success(byte[] bytes) => new() { Ok = true, Bytes = bytes };
    public static ManifestFetch Fail(string code) => new() { Ok = false, Code = code };
}

/// <summary>
/// Retrieves the signed manifest. Returns the raw bytes and NEVER parses or
/// trusts them — <see cref="ReleaseVerifier"/> owns that decision, so the wire
/// client cannot be where verification is bypassed by accident.
/// </summary>
public sealed class ReleaseManifestClient : IReleaseManifestClient
{
    /// <summary>
    /// The cap is 64 KiB. The header check, ReadCappedAsync and the client buffer limit (cap plus
    /// 1024) all derive from it.
    /// </summary>
    private const int MaxManifestBytes = 64 * 1024;

    private readonly ReleaseUpdateOptions _options;
    private readonly Func<HttpMessageHandler>? _handlerFactory;

    /// <param name="options">Origin, pin and timeout.</param>
    /// <param name="handlerFactory">
    /// Tests only: lets the transport be replaced without weakening the
    /// production certificate-revocation setting.
    /// </param>
    public ReleaseManifestClient(
        ReleaseUpdateOptions options,
        Func<HttpMessageHandler>? handlerFactory = null)
    {
        _options = options;
        _handlerFactory = handlerFactory;
    }

    /// <summary>An unconfigured client is a no-op, not a crash.</summary>
    public bool IsConfigured => _options.HasOrigin;

    public async Task<ManifestFetch> FetchAsync(string platform, CancellationToken ct = default)
    {
        if (!IsConfigured) return ManifestFetch.Fail("update.no_origin");

        try
        {
            // disposeHandler is false, so this using is what disposes the handler, whether default
            // or injected.
            using var handler = _handlerFactory?.Invoke() ?? DefaultHandler();
            using var client = new HttpClient(handler, disposeHandler: false)
            {
                BaseAddress = new Uri(_options.BaseUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(Math.Clamp(_options.TimeoutSeconds, 5, 60)),
                MaxResponseContentBufferSize = MaxManifestBytes + 1024
            };
            client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "MimeNia-Update/1.0");

            using var response = await client
                .GetAsync(_options.ManifestPathFor(platform), HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            // Statuses are translated here into the SAME result codes the
            // verifier uses, so two code paths cannot disagree about what
            // "not found" means and the tile word is one source of truth.
            var code = (int)response.StatusCode;
            // Redirects surface as 3xx responses because auto-redirect is off; they are refused
            // rather than followed.
            if (code is >= 300 and <= 399) return ManifestFetch.Fail("update.untrusted_redirect");
            if (response.StatusCode == HttpStatusCode.NotFound) return ManifestFetch.Fail("update.not_reached");
            if (!response.IsSuccessStatusCode)
                return ManifestFetch.Fail(code >= 500 ? "update.server_outage" : "update.not_reached");

            // Refuse before reading: a hostile origin cannot make us buffer it.
            if (response.Content.Headers.ContentLength is { } announced &&
                announced > MaxManifestBytes)
                return ManifestFetch.Fail("update.too_large");

            var bytes = await ReadCappedAsync(response, ct).ConfigureAwait(false);
            if (bytes is null) return ManifestFetch.Fail("update.too_large");
            // An empty 2xx body counts as not reached rather than as a manifest.
            if (bytes.Length == 0) return ManifestFetch.Fail("update.not_reached");

            return ManifestFetch.Success(bytes);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return ManifestFetch.Fail("update.timeout");
        }
        catch (OperationCanceledException)
        {
            throw; // caller-initiated cancellation is not an "Offline" tile
        }
        catch (HttpRequestException error)
        {
            // HttpClient throws an ordinary exception for a closed port, a DNS
            // failure and a TLS trust refusal alike. Keeping those apart here is
            // what lets "Offline" mean no answer arrived at all rather than every
            // kind of failure there is.
            return ManifestFetch.Fail(ReachedSomethingThatSaidNo(error)
                ? "update.not_reached"
                : "update.offline");
        }
        catch (Exception)
        {
            return ManifestFetch.Fail("update.server_outage");
        }
    }

    private static HttpClientHandler DefaultHandler() => new()
    {
        AllowAutoRedirect = false,
        CheckCertificateRevocationList = true
    };

    /// <summary>
    /// True when something answered and refused: a TLS authentication failure
    /// or a refused connection anywhere in the exception chain. Such a failure
    /// is reported as not reached, never as "Offline".
    /// </summary>
    private static bool ReachedSomethingThatSaidNo(Exception error)
    {
        // The inner chain is walked because the TLS or socket cause is usually nested below the
        // HttpRequestException.
        for (var note = error; note is not null; note = note.InnerException)
        {
            if (note is AuthenticationException) return true;
            if (note is SocketException { SocketErrorCode: SocketError.ConnectionRefused })
                return true;
        }

        return false;
    }

    // The real defence is to stop reading, not to trust an attacker-set header.
    private static async Task<byte[]?> ReadCappedAsync(HttpResponseMessage response, CancellationToken ct)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            // The check runs before the write, so the buffer never exceeds MaxManifestBytes:
            // exactly 65536 bytes pass, and one more returns null.
            if (buffer.Length + read > MaxManifestBytes) return null;
            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }
}
