using CalneRel.Core.Identity;
using CalneRel.Models.Database;
using CalneRel.Services.Connector;

namespace CalneRel.Services.Identity;

/// <summary>
/// Durable outbox for consume-back notifications of locally verified identity grants. Every grant is
/// recorded in the <c>ConsumedIdentityGrant</c> table (<c>ServerNotifiedAtUtc = null</c>) and the server
/// is notified with an installation proof. Failed notifications are retried with exponential backoff;
/// a <c>grant_consume_conflict</c> answer or a long-expired grant is recorded on the row as terminal.
/// </summary>
public sealed class GrantConsumeOutbox
{
    /// <summary>Max exponential backoff between consume-back attempts (minutes).</summary>
    public const int MaxBackoffMinutes = 60;

    /// <summary>A row whose expiry has passed by this many days AND has no server ack is abandoned.</summary>
    public const int AbandonAfterExpiryDays = 7;

    /// <summary>
    /// Each instance reads the clock through _utcNow, so tests can fix time for backoff and
    /// abandonment checks.
    /// </summary>
    private readonly ISqliteConnectionProvider _sqlite;
    private readonly IPlanetIdentityClient _client;
    private readonly IPlanetInstallationIdentityService _installation;
    private readonly Func<DateTime> _utcNow;

    public GrantConsumeOutbox(
        ISqliteConnectionProvider sqlite,
        IPlanetIdentityClient client,
        IPlanetInstallationIdentityService installation,
        Func<DateTime>? utcNow = null)
    {
        _sqlite = sqlite;
        _client = client;
        _installation = installation;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>Record a verified grant as pending if it is not yet recorded, then try to deliver it.</summary>
    public async Task EnqueueAndTryAsync(IdentityGrantClaims grant, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(grant);
        // A grant without a jti has no key to record or retry by, so it is silently ignored.
        if (string.IsNullOrWhiteSpace(grant.Jti)) return;

        var conn = _sqlite.GetConnection();
        // The jti is the lookup key, so re-enqueueing the same grant reuses its row and attempt
        // state instead of duplicating it.
        var existing = await conn.Table<ConsumedIdentityGrant>().Where(g => g.Jti == grant.Jti).FirstOrDefaultAsync();
        if (existing is null)
        {
            existing = new ConsumedIdentityGrant
            {
                Jti = grant.Jti,
                Purpose = grant.Purpose,
                PlanetAccountId = grant.PlanetAccountId,
                PlanetInstallationId = grant.PlanetInstallationId,
                LocalUsername = grant.LocalUsername,
                ConsumedAtUtc = _utcNow(),
                ExpiresAtUtc = grant.ExpiresAtUtc,
            };
            await conn.InsertAsync(existing);
            // Re-read after insert so the row carries any database-assigned values before being
            // updated later.
            existing = await conn.Table<ConsumedIdentityGrant>().Where(g => g.Jti == grant.Jti).FirstOrDefaultAsync();
        }

        if (existing is not null)
            await AttemptAsync(conn, existing, ct);
    }

    /// <summary>Drain undelivered rows whose backoff is due. Terminal rows and acked rows are skipped.</summary>
    public async Task<int> DrainAsync(CancellationToken ct = default)
    {
        var delivered = 0;
        var conn = _sqlite.GetConnection();
        var now = _utcNow();

        // Only pending, non-terminal rows are filtered in SQL; the nullable due-time check runs in
        // memory afterwards.
        var candidates = (await conn.Table<ConsumedIdentityGrant>()
                .Where(g => g.ServerNotifiedAtUtc == null && g.NotifyTerminalCode == null)
                .ToListAsync())
            .Where(g => g.NextNotifyAttemptUtc is null || g.NextNotifyAttemptUtc <= now)
            .ToList();

        foreach (var row in candidates)
        {
            // Cancellation is checked between rows, so rows already attempted keep their updated
            // state.
            ct.ThrowIfCancellationRequested();
            if (await AttemptAsync(conn, row, ct)) delivered++;
        }
        return delivered;
    }

    /// <summary>One consume-back attempt. Returns true when the row is already settled or the server acknowledged it.</summary>
    private async Task<bool> AttemptAsync(SQLite.SQLiteAsyncConnection conn, ConsumedIdentityGrant row, CancellationToken ct)
    {
        // An acked or terminal row is settled; returning true here also counts it as delivered
        // when draining.
        if (row.ServerNotifiedAtUtc is not null || row.NotifyTerminalCode is not null)
            return true;

        // Abandonment: long past expiry without ack -> record the terminal code so we stop retrying.
        var now = _utcNow();
        // An unset expiry (default) never abandons. Example: expiry on day 1 is abandoned only on
        // attempts after day 8.
        if (row.ExpiresAtUtc != default && now > row.ExpiresAtUtc.AddDays(AbandonAfterExpiryDays))
        {
            // Terminal codes take the row out of DrainAsync for good; returning false keeps it out
            // of the delivered count.
            row.NotifyTerminalCode = "identity.expired_grant";
            await conn.UpdateAsync(row);
            return false;
        }

        // Installation proof with the grant jti as nonce; if it cannot be signed yet, retry later.
        string signature;
        DateTime signedAt;
        try
        {
            // The same timestamp is signed and sent, so the proof and the request's SignedAt
            // always match.
            signedAt = _utcNow();
            signature = await _installation.SignInstallationProofAsync(row.Jti, "grant-consume", signedAt, ct);
        }
        catch (Exception ex)
        {
            _ = ex; // no signing key yet -> retry later
            // A signing failure counts as an attempt, so it backs off like a network failure.
            await ScheduleRetryAsync(conn, row);
            return false;
        }

        var request = new GrantConsumeRequestDto
        {
            PlanetInstallationId = row.PlanetInstallationId,
            Purpose = row.Purpose,
            LocalUsername = row.LocalUsername,
            InstallationProof = new InstallationProofDto
            {
                Nonce = row.Jti,
                SignatureDerB64 = signature,
                SignedAt = signedAt,
            },
        };

        IdentityClientResult<object> result;
        try
        {
            result = await _client.ConsumeGrantAsync(row.Jti, request, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _ = ex; // transient failure -> retry later
            await ScheduleRetryAsync(conn, row);
            return false;
        }

        if (result.Ok)
        {
            row.ServerNotifiedAtUtc = _utcNow();
            row.NextNotifyAttemptUtc = null;
            await conn.UpdateAsync(row);
            return true;
        }

        // Terminal: a consume conflict is never retried.
        if (string.Equals(result.ErrorCode, "identity.grant_consume_conflict", StringComparison.Ordinal))
        {
            row.NotifyTerminalCode = "identity.grant_consume_conflict";
            await conn.UpdateAsync(row);
            return false;
        }

        // Any other server error is treated as retryable.
        await ScheduleRetryAsync(conn, row);
        return false;
    }

    private async Task ScheduleRetryAsync(SQLite.SQLiteAsyncConnection conn, ConsumedIdentityGrant row)
    {
        // The count is incremented first, so the first retry waits 2 minutes, then 4, 8, 16, 32,
        // and 60 from the sixth on.
        row.NotifyAttemptCount++;
        // The exponent is capped at 6, so 2^6 = 64 is clipped to MaxBackoffMinutes = 60 and the
        // count can grow without overflowing the power.
        var backoffMinutes = Math.Min(Math.Pow(2, Math.Min(row.NotifyAttemptCount, 6)), MaxBackoffMinutes);
        row.NextNotifyAttemptUtc = _utcNow().AddMinutes(backoffMinutes);
        await conn.UpdateAsync(row);
    }
}
