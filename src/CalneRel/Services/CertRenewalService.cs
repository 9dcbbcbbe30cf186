using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

/// <summary>
/// Background renewal loop. No renewal request is sent to ATK yet: when the
/// fiscal certificate is within 30 days of expiry, <see cref="AttemptRenewalAsync"/>
/// records an audit entry.
///
/// Settings consumed:
///   <c>atk.renewal_endpoint</c> — optional URL configured by the operator.
///   When unset, the loop surfaces near-expiry alerts via the audit log
///   so the operator can act manually before the cert lapses.
/// </summary>
public class CertRenewalService : ICertRenewalService
{
    private const string SettingRenewalEndpoint = "atk.renewal_endpoint";

    private readonly CalneRel.Services.Interfaces.IFiscalCertificateService _certService;
    private readonly CalneRel.Services.Interfaces.IAuditService _audit;
    private readonly CalneRel.Services.Interfaces.IDatabaseService _db;
    private readonly ITimeService _time;
    private Task? _loop;

    public CertRenewalService(
        CalneRel.Services.Interfaces.IFiscalCertificateService certService,
        CalneRel.Services.Interfaces.IAuditService audit,
        CalneRel.Services.Interfaces.IDatabaseService db,
        ITimeService time)
    {
        _certService = certService;
        _audit = audit;
        _db = db;
        _time = time;
    }

    public Task StartBackgroundLoopAsync(TimeSpan interval, CancellationToken ct = default)
    {
        // A second call returns the running loop even if it passes a different interval or token;
        // those arguments are ignored.
        if (_loop != null) return _loop;
        _loop = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // A fault in one check, such as a database error, is swallowed so that later ticks
                // still run.
                try { await AttemptRenewalAsync(ct); }
                catch (Exception) { /* outer loop must keep running */ }
                // Cancellation during the delay ends the loop cleanly rather than faulting the
                // returned task.
                try { await Task.Delay(interval, ct); }
                catch (OperationCanceledException) { break; }
            }
        }, ct);
        return _loop;
    }

    public async Task<bool> AttemptRenewalAsync(CancellationToken ct = default)
    {
        // The token is never passed to the certificate or settings lookups, so cancellation takes
        // effect only between ticks.
        var status = await _certService.GetCertificateStatusAsync();
        if (!status.HasCertificate) return false;
        // An unknown expiry counts as not due, and 30 is inclusive, so 30 days left already logs
        // an entry.
        if (status.DaysUntilExpiry is null || status.DaysUntilExpiry.Value > 30) return false;

        // A setting that is absent or whitespace both count as no endpoint being configured.
        var endpoint = await _db.GetSettingAsync(SettingRenewalEndpoint);
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            // Renewal endpoint not configured: record the near-expiry state
            // so the operator has a trail for manual renewal.
            await _audit.LogSystemModificationAsync(
                "CERT_RENEWAL_PENDING",
                $"Fiscal certificate expires in {status.DaysUntilExpiry} day(s). ATK renewal endpoint not configured — manual onboarding required.",
                "system",
                _time.NowLocal);
            // Every path returns false, so the loop logs again on each tick while the certificate
            // stays within 30 days of expiry.
            return false;
        }

        // Endpoint configured, but no renewal request is sent; record the attempt.
        await _audit.LogSystemModificationAsync(
            "CERT_RENEWAL_STUB",
            $"Renewal stub fired (cert expires in {status.DaysUntilExpiry} day(s)); endpoint configured but request path not implemented.",
            "system",
            _time.NowLocal);
        return false;
    }
}
