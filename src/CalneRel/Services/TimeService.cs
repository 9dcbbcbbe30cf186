using CalneRel.Core;

namespace CalneRel.Services;

/// <summary>
/// Tracks the fiscal device's offset from ATK's authoritative clock.
///
/// ATK validates every transaction's Date within a ±5 minute window
/// against its own clock; the most common failure mode in the wild is
/// system clock drift (weekend power-off, dead CMOS battery, manual
/// change). This service gives the rest of the app a single source of
/// truth for "now" that is synchronized to ATK, with a cached local
/// offset as a fallback if ATK is down.
///
/// Why HEAD instead of a NTP/SNTP call?  ATK's TLS endpoint is the
/// only network surface the fiscal device talks to. A non-TLS NTP
/// query would require opening a new outbound port, which enterprise
/// firewalls often block. ATK's HTTPS responses carry a `Date:` header
/// (RFC 7231), and the round trip is already authorized and bounded.
/// </summary>
public class TimeService : ITimeService
{
    private readonly IAtkHttpClientFactory _httpFactory;
    private TimeSpan? _drift;
    private DateTime? _lastSyncUtc;
    private Task? _backgroundLoop;

    /// <summary>
    /// Current UTC time corrected by the drift between the local clock and
    /// ATK's clock (ATK − local); the plain local clock until the first
    /// successful sync.
    /// </summary>
    public DateTime NowUtc => _drift is { } d ? DateTime.UtcNow + d : DateTime.UtcNow;
    public DateTime NowLocal => NowUtc.ToLocalTime();
    public TimeSpan? LastKnownDrift => _drift;
    public DateTime? LastSyncUtc => _lastSyncUtc;

    /// <summary>
    /// "Yellow zone" threshold: drift larger than this triggers a warning,
    /// not a block.
    /// </summary>
    public static readonly TimeSpan WarnThreshold = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Hard-block threshold: fiscal operations are not acceptable once
    /// drift reaches this.
    ///
    /// 5 minutes matches ATK's own validation window, so we reject
    /// anything that would fail server-side anyway.
    /// </summary>
    public static readonly TimeSpan BlockThreshold = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Fiscal operations are allowed before any drift has been measured, and at the threshold
    /// itself they are not, since the check is strictly less than five minutes.
    /// </summary>
    public bool IsAcceptableForFiscalOps =>
        _drift is null || _drift.Value.Duration() < BlockThreshold;

    public TimeService(IAtkHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    /// <summary>
    /// One-shot HEAD ping against ATK. Updates cached drift on success.
    /// Safe to call repeatedly; cheap on the wire.
    /// </summary>
    public async Task<TimeSyncResult> SyncOnceAsync(CancellationToken ct = default)
    {
        try
        {
            // A fresh client is created and disposed for each ping.
            using var client = _httpFactory.Create();
            /// the host comes from the environment selection (or the endpoint override a build
            /// honours); the trailing slash is kept so the request hits the API endpoint itself.
            var atkUrl = AtkEndpointPolicy.Resolve(FiscalArtifactChannel.Current,
                ProfilePreferences.Get(AtkEndpointOverride.PreferenceKey, string.Empty), AtkEndpointOverride.CompiledIn) + "/";

            // ATK responds to GET/POST/HEAD on the API endpoint
            // with a Date: header. Body content is irrelevant.
            using var req = new HttpRequestMessage(HttpMethod.Head, atkUrl);
            using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

            // The Date header has one-second resolution, so the drift is never more precise than
            // about a second.
            var dateHeader = resp.Headers.Date;
            if (dateHeader is null)
            {
                return new TimeSyncResult
                {
                    Success = false,
                    Error = "ATK response missing Date header"
                };
            }

            var serverUtc = dateHeader.Value.UtcDateTime;
            // Sample UtcNow AFTER the response lands. A pre-request `now`
            // biases drift by the round-trip time. Sampling post-response
            // bounds the error by roughly half the round trip, well under
            // our 60 s yellow-zone threshold.
            var drift = serverUtc - DateTime.UtcNow;

            // Only successful pings change the cached drift; failures leave the last known value
            // in place.
            _drift = drift;
            _lastSyncUtc = DateTime.UtcNow;

            if (drift.Duration() > WarnThreshold)
            {
                System.Diagnostics.Debug.WriteLine(
                    $"[TimeService] WARNING: device clock drift = {drift.TotalSeconds:F1}s " +
                    $"(ATK={serverUtc:HH:mm:ss}, local={DateTime.UtcNow:HH:mm:ss})");
            }

            return new TimeSyncResult
            {
                Success = true,
                Drift = drift,
                ServerTimeUtc = serverUtc
            };
        }
        catch (Exception ex)
        {
            return new TimeSyncResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Kick off a background task that re-syncs every <paramref name="interval"/>.
    /// First ping fires immediately so a cold launch already knows the
    /// drift before the user reaches their first sale.
    /// </summary>
    public Task StartBackgroundSyncAsync(TimeSpan interval, CancellationToken ct = default)
    {
        // A second call returns the running loop and ignores its new interval and token.
        if (_backgroundLoop is not null) return _backgroundLoop;

        _backgroundLoop = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await SyncOnceAsync(ct); }
                catch (Exception) { /* swallow; never let a sync hit crash the loop */ }

                // Cancellation during the wait ends the loop; during a ping, SyncOnceAsync returns
                // a failed result and the loop condition then stops.
                try { await Task.Delay(interval, ct); }
                catch (OperationCanceledException) { break; }
            }
        }, ct);

        return _backgroundLoop;
    }
}

/// <summary>
/// The outcome of one ping. Drift and ServerTimeUtc are set only on success, and Error only on
/// failure.
/// </summary>
public class TimeSyncResult
{
    public bool Success { get; set; }
    public TimeSpan? Drift { get; set; }
    public DateTime? ServerTimeUtc { get; set; }
    public string? Error { get; set; }
}
