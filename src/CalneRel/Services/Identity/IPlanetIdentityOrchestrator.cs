#nullable enable
using CalneRel.Core.Connector;
using CalneRel.Core.Identity;
using CalneRel.Models.Database;

namespace CalneRel.Services.Identity;

/// <summary>
/// Orchestrates Planet-pays-Cloud identity flows for new/reset installations.
/// All methods return explicit (Success, FailureReason) tuples — never throw on business failures.
/// </summary>
public interface IPlanetIdentityOrchestrator
{
    /// <summary>
    /// Plain property, read before choosing between the Cloud flows here and the local first-admin
    /// path.
    /// </summary>
    bool CloudIdentityEnabled { get; }

    /// <summary>
    /// Exposes the feature decision object, so callers don't rebuild it.
    /// </summary>
    IdentityFeatureDecision Decision { get; }

    /// <summary>Submit admin enrollment to Cloud Identity. Returns (success, failureReason, enrollmentId).</summary>
    Task<(bool Success, string FailureReason, string EnrollmentId)> StartAdminEnrollmentAsync(string email, CancellationToken ct = default);

    /// <summary>Resend OTP for the active enrollment.</summary>
    Task<(bool Success, string FailureReason)> ResendEnrollmentOtpAsync(CancellationToken ct = default);

    /// <summary>Resend OTP for the active password reset.</summary>
    Task<(bool Success, string FailureReason)> ResendPasswordResetOtpAsync(CancellationToken ct = default);

    /// <summary>When a resend is allowed again; null when one is permitted now or nothing was at cooldown.</summary>
    DateTimeOffset? ResendAvailableAtUtc { get; }

    /// <summary>Correlation id of the last Cloud exchange, for support (never carries code or grant).</summary>
    string LastCorrelationId { get; }

    /// <summary>
    /// Set from the last Cloud exchange, like LastHttpStatus and LastCorrelationId. Null when that
    /// response gave no retry delay.
    /// </summary>
    int? LastRetryAfterSeconds { get; }

    /// <summary>HTTP status of the last Cloud exchange — shown next to the correlation id for support.</summary>
    int? LastHttpStatus { get; }

    /// <summary>Verify the OTP and receive the signed enrollment grant. Returns (success, failureReason, grant).</summary>
    Task<(bool Success, string FailureReason, IdentityGrantClaims? Grant)> VerifyEnrollmentOtpAsync(string otp, CancellationToken ct = default);

    /// <summary>Submit reset request. Neutral accepted response regardless of email existence.</summary>
    Task<(bool Success, string FailureReason)> StartPasswordResetAsync(string email, string localUsername, CancellationToken ct = default);

    /// <summary>Verify the password reset OTP and receive the signed reset grant.</summary>
    Task<(bool Success, string FailureReason, IdentityGrantClaims? Grant)> VerifyPasswordResetOtpAsync(string otp, CancellationToken ct = default);

    /// <summary>Record a consumed grant locally (prevent reuse).</summary>
    Task MarkGrantConsumedAsync(IdentityGrantClaims grant, CancellationToken ct = default);

    /// <summary>
    /// Telling the Server a committed local grant is spent (Server-owner decision: it must learn promptly
    /// so its source confirmation isn't just stale). Never throws; a failure becomes one outbox row.
    /// If the row can't even be persisted, the grant stays unconsumed in outbox.json for a later drain.
    /// </summary>
    Task NotifyServerGrantConsumedAsync(IdentityGrantClaims grant, CancellationToken ct = default);

    /// <summary>
    /// Drains the outbox: pending rows retry, rows whose nonce is gone from Cloud (410) are recorded as
    /// local-only and stop, everything else — including Server Unavailable — waits for the next drain.
    /// <para>Must stay single-caller. Today one drain per app session is enough, and that coupling is what
    /// keeps this safe: nothing else writes outbox.json. The day a second caller exists, give every check
    /// → exchange → record sequence ONE critical section (here and in the sign-in path) — do NOT reach for
    /// a lock object for this file on its own: a lock another thread is sitting in, with no exception, no
    /// log and no health signal, is exactly the silent-failure shape this product was built against.</para>
    /// </summary>
    Task<int> DrainGrantConsumeOutboxAsync(CancellationToken ct = default);

    /// <summary>
    /// Synchronous lookup by jti. Check it before applying a grant, since MarkGrantConsumedAsync
    /// exists to prevent reuse.
    /// </summary>
    bool IsGrantConsumed(string jti);
}
