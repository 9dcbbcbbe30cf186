/*
 * Runs two OTP-based identity flows against the identity server client: admin enrollment and
 * password recovery. Each flow has a start step that keeps the pending server id, challenge nonce,
 * request fingerprint and idempotency key in instance fields. Resend and verify steps then sign
 * that pending nonce with the installation key, so they refuse to run until a start has succeeded.
 * A verified grant is checked against the expected purpose, installation and account, and against
 * a local SQLite table of consumed grants to reject replays. Consumed grants are handed to a
 * lazily built outbox. Every server response passes through Track, which exposes the last
 * correlation id, Retry-After and HTTP status.
 */
using System.Security.Cryptography;
using SQLite;
using CalneRel.Core.Identity;
using CalneRel.Services.Connector;

namespace CalneRel.Services.Identity;

/// <summary>
/// Orquesta los flujos de admin enrollment y de recuperación de contraseña
/// contra el cliente HTTP del identity server.
/// </summary>
public sealed class PlanetIdentityOrchestrator : IPlanetIdentityOrchestrator
{
    private readonly IdentityRuntimeOptions _options;
    private readonly IPlanetIdentityClient _client;
    private readonly IPlanetInstallationIdentityService _installation;
    private readonly ISqliteConnectionProvider _sqlite;

    // Estado de los challenges pendientes; solo vive en memoria del proceso.
    private string? _pendingEnrollmentId;
    /// <summary>
    /// Only a successful StartAdminEnrollmentAsync assigns this and the enrollment id and account
    /// id. No method here clears them, so they survive a verify and are overwritten only by the
    /// next successful start.
    /// </summary>
    private string? _pendingEnrollmentChallenge;   // = nonce del installation proof
    private string? _pendingEnrollmentAccountId;
    /// <summary>
    /// The fingerprint and key pairs are written before the server call. A failed start therefore
    /// still leaves them in place for ReuseOrMint to compare on the next attempt.
    /// </summary>
    private string? _pendingEnrollmentFingerprint;
    private string? _pendingEnrollmentIdempotencyKey;
    private string? _pendingResetId;
    private string? _pendingResetChallenge;
    private string? _pendingResetFingerprint;
    private string? _pendingResetIdempotencyKey;

    /// <summary>
    /// Null until the Outbox property first builds it.
    /// </summary>
    private GrantConsumeOutbox? _outbox;

    /// <summary>Momento a partir del cual el server permite reenviar el OTP pendiente.</summary>
    public DateTimeOffset? ResendAvailableAtUtc { get; private set; }

    /// <summary>Último correlation id recibido del identity server.</summary>
    public string? LastCorrelationId { get; private set; }

    /// <summary>Segundos de <c>Retry-After</c> recibidos por última vez.</summary>
    public int? LastRetryAfterSeconds { get; private set; }

    /// <summary>HTTP status de la última respuesta fallida del identity server (null si fue exitosa).</summary>
    public int? LastHttpStatus { get; private set; }

    /// <summary>
    /// Overwrites all three diagnostics on each response, so they always describe the most recent
    /// call. LastHttpStatus is cleared on success. The same result is returned so calls can be
    /// wrapped inline.
    /// </summary>
    private IdentityClientResult<T> Track<T>(IdentityClientResult<T> result)
    {
        LastCorrelationId = result.CorrelationId;
        LastRetryAfterSeconds = result.RetryAfterSeconds;
        LastHttpStatus = result.Ok ? null : result.HttpStatus;
        return result;
    }

    public PlanetIdentityOrchestrator(
        IdentityRuntimeOptions options,
        IPlanetIdentityClient client,
        IPlanetInstallationIdentityService installation,
        ISqliteConnectionProvider sqlite)
    {
        _options = options;
        _client = client;
        _installation = installation;
        _sqlite = sqlite;
    }

    /// <summary>
    /// Re-evaluated on every access, so each flow method checks the options as they stand at call
    /// time.
    /// </summary>
    public IdentityFeatureDecision Decision => _options.Decide();

    public bool CloudIdentityEnabled => IdentityFeatureGate.CloudFlowsAllowed(Decision);

    /// <summary>
    /// Returns the server's enrollment id on success and a failure code otherwise. The normalized
    /// email feeds both the request body and the idempotency fingerprint.
    /// </summary>
    public async Task<(bool Success, string? FailureReason, string? EnrollmentId)> StartAdminEnrollmentAsync(string email, CancellationToken ct = default)
    {
        if (!CloudIdentityEnabled)
        {
            return (false, "identity.feature_disabled", null);
        }
        var normalized = EmailNormalization.Normalize(email);
        if (!EmailNormalization.LooksLikeEmail(normalized))
        {
            return (false, "identity.invalid_request", null);
        }

        Models.Database.PlanetInstallationRegistration inst;
        string? publicKey;
        try
        {
            // Installation failures raised as InvalidOperationException with a recognised message
            // prefix become failure codes. Any other exception propagates to the caller.
            inst = await _installation.EnsureLocalInstallationAsync(ct).ConfigureAwait(false);
            publicKey = await _installation.TryGetPublicKeySpkiBase64Async(ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (TryMapInstallationError(ex, out var translated))
        {
            return (false, translated, null);
        }

        // With no public key to register, the request is rejected locally and the server is never
        // called.
        if (string.IsNullOrWhiteSpace(publicKey))
        {
            return (false, "identity.invalid_request", null);
        }

        // The fingerprint combines the normalized email, an empty value and the installation id.
        // The delegate mints keys as 32 hex digits, the GUID "N" format.
        var fp = IdentityIdempotencyPolicy.EnrollmentKey(normalized, "", inst.PlanetInstallationId);
        var (idempotencyKey, _) = IdentityIdempotencyPolicy.ReuseOrMint(
            _pendingEnrollmentIdempotencyKey,
            _pendingEnrollmentFingerprint,
            fp,
            () => Guid.NewGuid().ToString("N"));
        _pendingEnrollmentFingerprint = fp;
        _pendingEnrollmentIdempotencyKey = idempotencyKey;

        var body = new AdminEnrollmentRequestDto
        {
            Email = normalized,
            Installation = new InstallationRegistrationDto
            {
                PlanetInstallationId = inst.PlanetInstallationId,
                PublicKeySpkiB64 = publicKey,
                Platform = inst.Platform,
                AppVersion = Microsoft.Maui.ApplicationModel.AppInfo.VersionString
            }
        };

        // On failure the pending enrollment from any earlier successful start is left intact. A
        // missing error code is reported as a server outage.
        var raw = await _client.StartAdminEnrollmentAsync(body, idempotencyKey, ct).ConfigureAwait(false);
        var r = Track(raw);
        if (!r.Ok || r.Value is null)
        {
            return (false, r.ErrorCode ?? "identity.server_outage", null);
        }
        _pendingEnrollmentId = r.Value.EnrollmentId;
        _pendingEnrollmentChallenge = r.Value.ChallengeNonce;
        _pendingEnrollmentAccountId = r.Value.PlanetAccountId;
        ResendAvailableAtUtc = r.Value.NextResendAt;
        return (true, null, r.Value.EnrollmentId);
    }

    /// <summary>
    /// Re-signs the pending enrollment challenge with purpose "admin-enrollment". On success
    /// ResendAvailableAtUtc becomes null if the response carries no value.
    /// </summary>
    public async Task<(bool Success, string? FailureReason)> ResendEnrollmentOtpAsync(CancellationToken ct = default)
    {
        if (!CloudIdentityEnabled) return (false, "identity.feature_disabled");
        if (string.IsNullOrWhiteSpace(_pendingEnrollmentId) || string.IsNullOrWhiteSpace(_pendingEnrollmentChallenge))
        {
            return (false, "identity.invalid_request");
        }
        ResendRequestDto body;
        try
        {
            body = await BuildResendBodyAsync(_pendingEnrollmentChallenge!, "admin-enrollment", ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (TryMapInstallationError(ex, out var translated))
        {
            return (false, translated);
        }
        var r = Track(await _client.ResendEnrollmentOtpAsync(_pendingEnrollmentId, body, ct).ConfigureAwait(false));
        if (!r.Ok) return (false, r.ErrorCode ?? "identity.server_outage");
        ResendAvailableAtUtc = r.Value?.NextResendAt;
        return (true, null);
    }

    /// <summary>
    /// Mirrors the enrollment resend, but uses the pending reset id and challenge with purpose
    /// "password-reset".
    /// </summary>
    public async Task<(bool Success, string? FailureReason)> ResendPasswordResetOtpAsync(CancellationToken ct = default)
    {
        if (!CloudIdentityEnabled) return (false, "identity.feature_disabled");
        if (string.IsNullOrWhiteSpace(_pendingResetId) || string.IsNullOrWhiteSpace(_pendingResetChallenge))
        {
            return (false, "identity.invalid_request");
        }
        ResendRequestDto body;
        try
        {
            body = await BuildResendBodyAsync(_pendingResetChallenge!, "password-reset", ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (TryMapInstallationError(ex, out var translated))
        {
            return (false, translated);
        }
        var r = Track(await _client.ResendPasswordResetOtpAsync(_pendingResetId, body, ct).ConfigureAwait(false));
        if (!r.Ok) return (false, r.ErrorCode ?? "identity.server_outage");
        ResendAvailableAtUtc = r.Value?.NextResendAt;
        return (true, null);
    }

    /// <summary>
    /// Ensures the installation exists before signing. The single signedAt captured here is both
    /// signed and sent, so the proof timestamp matches the signature.
    /// </summary>
    private async Task<ResendRequestDto> BuildResendBodyAsync(string nonce, string purpose, CancellationToken ct)
    {
        await _installation.EnsureLocalInstallationAsync(ct).ConfigureAwait(false);
        var signedAt = DateTime.UtcNow;
        var sig = await _installation.SignInstallationProofAsync(nonce, purpose, signedAt, ct).ConfigureAwait(false);
        return new ResendRequestDto
        {
            InstallationProof = new InstallationProofDto
            {
                Nonce = nonce,
                SignatureDerB64 = sig,
                SignedAt = signedAt
            }
        };
    }

    /// <summary>
    /// Signs the pending challenge and sends the trimmed OTP; a null OTP becomes an empty string. A
    /// returned grant must match "admin-enrollment", this installation and the account id received
    /// at start.
    /// </summary>
    public async Task<(bool Success, string? FailureReason, IdentityGrantClaims? Grant)> VerifyEnrollmentOtpAsync(string otp, CancellationToken ct = default)
    {
        if (!CloudIdentityEnabled) return (false, "identity.feature_disabled", null);
        if (string.IsNullOrWhiteSpace(_pendingEnrollmentId) || string.IsNullOrWhiteSpace(_pendingEnrollmentChallenge))
        {
            return (false, "identity.invalid_request", null);
        }

        Models.Database.PlanetInstallationRegistration inst;
        DateTime signedAt;
        string signature;
        try
        {
            inst = await _installation.EnsureLocalInstallationAsync(ct).ConfigureAwait(false);
            signedAt = DateTime.UtcNow;
            signature = await _installation.SignInstallationProofAsync(_pendingEnrollmentChallenge!, "admin-enrollment", signedAt, ct)
                .ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (TryMapInstallationError(ex, out var translated))
        {
            return (false, translated, null);
        }

        var body = new OtpVerifyRequestDto
        {
            Otp = (otp ?? "").Trim(),
            InstallationProof = new InstallationProofDto
            {
                Nonce = _pendingEnrollmentChallenge!,
                SignatureDerB64 = signature,
                SignedAt = signedAt
            }
        };

        var raw = await _client.VerifyEnrollmentAsync(_pendingEnrollmentId!, body, ct).ConfigureAwait(false);
        var r = Track(raw);
        // A response without a grant counts as failure; when the server gives no code it is
        // reported as an invalid OTP.
        if (!r.Ok || r.Value is null || string.IsNullOrWhiteSpace(r.Value.Grant))
        {
            return (false, r.ErrorCode ?? "identity.invalid_otp", null);
        }

        var validation = ValidateIncomingGrant(
            r.Value.Grant,
            expectedPurpose: "admin-enrollment",
            expectedInstallationId: inst.PlanetInstallationId,
            expectedUsername: null,
            expectedAccountId: _pendingEnrollmentAccountId,
            httpStatus: r.HttpStatus,
            correlationId: r.CorrelationId);
        return (validation.Ok, validation.ErrorCode, validation.Claims);
    }

    /// <summary>
    /// Returns "identity.recovery_accepted" with success once the server accepts. Transport-class
    /// errors, installation errors and policy rejections return failure.
    /// </summary>
    public async Task<(bool Success, string? FailureReason)> StartPasswordResetAsync(string email, string localUsername, CancellationToken ct = default)
    {
        if (!CloudIdentityEnabled) return (false, "identity.feature_disabled");
        var normalized = EmailNormalization.Normalize(email);
        // An address failing the shape check gets the same success result as an accepted request,
        // and nothing is sent to the server.
        if (!EmailNormalization.LooksLikeEmail(normalized))
        {
            return (true, "identity.recovery_accepted");
        }

        Models.Database.PlanetInstallationRegistration inst;
        try
        {
            inst = await _installation.EnsureLocalInstallationAsync(ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (TryMapInstallationError(ex, out var translated))
        {
            return (false, translated);
        }

        // The local username is not part of this fingerprint. Changing only the username therefore
        // keeps the same idempotency key.
        var fp = IdentityIdempotencyPolicy.PasswordResetKey(normalized, inst.PlanetInstallationId);
        var (idempotencyKey, newFingerprint) = IdentityIdempotencyPolicy.ReuseOrMint(
            _pendingResetIdempotencyKey,
            _pendingResetFingerprint,
            fp,
            () => Guid.NewGuid().ToString("N"));
        _pendingResetFingerprint = fp;
        _pendingResetIdempotencyKey = idempotencyKey;

        // Proof: si la request repite el fingerprint anterior se reutiliza el nonce
        // pendiente; si no, se firma un nonce aleatorio nuevo, que queda como
        // challenge pendiente cuando el server acepta la solicitud.
        string nonce;
        DateTime signedAt;
        string signature;
        try
        {
            if (!newFingerprint && !string.IsNullOrWhiteSpace(_pendingResetChallenge))
            {
                nonce = _pendingResetChallenge;
                signedAt = DateTime.UtcNow;
                signature = await _installation.SignInstallationProofAsync(nonce, "password-reset", signedAt, ct).ConfigureAwait(false);
            }
            else
            {
                signedAt = DateTime.UtcNow;
                // Twenty-four random bytes encode to exactly 32 Base64 characters with no padding.
                nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
                signature = await _installation.SignInstallationProofAsync(nonce, "password-reset", signedAt, ct).ConfigureAwait(false);
            }
        }
        catch (InvalidOperationException ex) when (TryMapInstallationError(ex, out var translated))
        {
            return (false, translated);
        }

        var body = new PasswordResetRequestDto
        {
            Email = normalized,
            PlanetInstallationId = inst.PlanetInstallationId,
            LocalUsername = (localUsername ?? "").Trim(),
            InstallationProof = new InstallationProofDto
            {
                Nonce = nonce,
                SignatureDerB64 = signature,
                SignedAt = signedAt
            }
        };

        // Codes in this set return failure before any pending reset state changes.
        // "identity.rate_limited" is included, so the wait remains readable through
        // LastRetryAfterSeconds.
        var r = Track(await _client.RequestPasswordResetAsync(body, idempotencyKey, ct).ConfigureAwait(false));
        var transportError = r.ErrorCode is "identity.offline"
            or "identity.timeout" or "identity.server_outage" or "identity.not_reached"
            or "identity.feature_disabled" or "identity.rate_limited";
        if (transportError)
        {
            return (false, r.ErrorCode);
        }

        // Pure helper that decides whether the success response is acceptable.
        // Must not mutate local state (no _pendingReset* / ResendAvailableAtUtc
        // assignments) until the helper confirms acceptance.
        if (!PasswordResetAcceptancePolicy.TryAccept(
                r.Ok && r.Value is not null,
                r.Value?.Accepted ?? false,
                r.Value?.ResetId,
                out var rejectedCode))
        {
            // When the policy gives no specific code, the missing reset id is reported.
            return (false, rejectedCode ?? "identity.missing_reset_id");
        }

        // The challenge stored here is the nonce just signed for this request. The later verify
        // and resend calls sign that same nonce.
        _pendingResetId = r.Value!.ResetId!.Trim();
        _pendingResetChallenge = nonce;
        ResendAvailableAtUtc = r.Value.NextResendAt;
        return (true, "identity.recovery_accepted");
    }

    /// <summary>
    /// Same sequence as enrollment verification, but the grant must carry purpose "password-reset"
    /// and no account id is expected.
    /// </summary>
    public async Task<(bool Success, string? FailureReason, IdentityGrantClaims? Grant)> VerifyPasswordResetOtpAsync(string otp, CancellationToken ct = default)
    {
        if (!CloudIdentityEnabled) return (false, "identity.feature_disabled", null);
        if (string.IsNullOrWhiteSpace(_pendingResetId) || string.IsNullOrWhiteSpace(_pendingResetChallenge))
        {
            return (false, "identity.invalid_request", null);
        }

        Models.Database.PlanetInstallationRegistration inst;
        DateTime signedAt;
        string signature;
        try
        {
            inst = await _installation.EnsureLocalInstallationAsync(ct).ConfigureAwait(false);
            signedAt = DateTime.UtcNow;
            signature = await _installation.SignInstallationProofAsync(_pendingResetChallenge!, "password-reset", signedAt, ct)
                .ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (TryMapInstallationError(ex, out var translated))
        {
            return (false, translated, null);
        }

        var body = new OtpVerifyRequestDto
        {
            Otp = (otp ?? "").Trim(),
            InstallationProof = new InstallationProofDto
            {
                Nonce = _pendingResetChallenge!,
                SignatureDerB64 = signature,
                SignedAt = signedAt
            }
        };
        var r = Track(await _client.VerifyPasswordResetAsync(_pendingResetId!, body, ct).ConfigureAwait(false));
        if (!r.Ok || r.Value is null || string.IsNullOrWhiteSpace(r.Value.Grant))
        {
            return (false, r.ErrorCode ?? "identity.invalid_otp", null);
        }

        var validation = ValidateIncomingGrant(
            r.Value.Grant,
            expectedPurpose: "password-reset",
            expectedInstallationId: inst.PlanetInstallationId,
            expectedUsername: null,
            expectedAccountId: null,
            httpStatus: r.HttpStatus,
            correlationId: r.CorrelationId);
        return (validation.Ok, validation.ErrorCode, validation.Claims);
    }

    /// <summary>
    /// Both this method and NotifyServerGrantConsumedAsync enqueue the grant into the same outbox
    /// in the same way.
    /// </summary>
    public Task MarkGrantConsumedAsync(IdentityGrantClaims grant, CancellationToken ct = default)
        => Outbox.EnqueueAndTryAsync(grant, ct);

    /// <inheritdoc />
    public Task NotifyServerGrantConsumedAsync(IdentityGrantClaims grant, CancellationToken ct = default)
        => Outbox.EnqueueAndTryAsync(grant, ct);

    /// <inheritdoc />
    public async Task<int> DrainGrantConsumeOutboxAsync(CancellationToken ct = default)
    {
        if (!CloudIdentityEnabled) return 0;
        try
        {
            return await Outbox.DrainAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers can stop. The bare catch below would otherwise
            // swallow it as a zero count.
            throw;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Built on first use from the same SQLite provider, client and installation service this class
    /// holds.
    /// </summary>
    private GrantConsumeOutbox Outbox => _outbox ??= new GrantConsumeOutbox(_sqlite, _client, _installation);

    /// <summary>
    /// True only when the lookup succeeded and found a row. A blank jti or a failed query both
    /// yield false.
    /// </summary>
    public bool IsGrantConsumed(string jti)
        => TryLookupGrantConsumed(jti, out var consumed) && consumed;

    /// <summary>
    /// The return value says whether the consumed state could be determined, and consumed holds the
    /// answer. Callers that must fail closed use the return value.
    /// </summary>
    private bool TryLookupGrantConsumed(string jti, out bool consumed)
    {
        consumed = false;
        // A blank jti counts as determined and not consumed.
        if (string.IsNullOrWhiteSpace(jti)) return true;
        try
        {
            // Blocks on the async query, so this runs synchronously on the calling thread.
            var row = _sqlite.GetConnection()
                .Table<Models.Database.ConsumedIdentityGrant>()
                .Where(g => g.Jti == jti)
                .FirstOrDefaultAsync()
                .GetAwaiter()
                .GetResult();
            consumed = row is not null;
            return true;
        }
        catch (SQLiteException ex) when ((ex.Message ?? "").Contains("no such table", StringComparison.OrdinalIgnoreCase))
        {
            // Si la tabla aún no existe, ningún grant se ha consumido todavía.
            return true;
        }
        catch
        {
            // Cualquier otro fallo de la consulta deja el estado de consumo sin determinar.
            return false;
        }
    }

    /// <summary>
    /// Combines signature and claims validation with the local replay check. Blank expected account
    /// or username values are passed to the validator as null. AlreadyConsumed is false here
    /// because consumption is checked separately afterwards against SQLite.
    /// </summary>
    private (bool Ok, string? ErrorCode, IdentityGrantClaims? Claims) ValidateIncomingGrant(
        string token,
        string expectedPurpose,
        string expectedInstallationId,
        string? expectedUsername,
        string? expectedAccountId,
        int? httpStatus = null,
        string? correlationId = null)
    {
        var expectation = new IdentityGrantExpectation
        {
            ExpectedPurpose = expectedPurpose,
            ExpectedInstallationId = expectedInstallationId,
            ExpectedAccountId = string.IsNullOrWhiteSpace(expectedAccountId) ? null : expectedAccountId,
            ExpectedLocalUsername = string.IsNullOrWhiteSpace(expectedUsername) ? null : expectedUsername,
            UtcNow = DateTime.UtcNow,
            AlreadyConsumed = false
        };
        var result = IdentityGrantValidator.Validate(token, expectation);
        if (!result.IsValid || result.Claims is null)
        {
            _ = IdentitySigningKeys.Trusted.TryGetValue(result.Kid ?? "", out _);
            return (false, result.ErrorCode ?? "identity.invalid_grant", null);
        }
        // An undetermined consumed state yields "identity.invalid_grant", while a known prior
        // consumption yields "identity.replay_grant". For example, a jti already stored in the
        // table returns the replay code.
        if (!TryLookupGrantConsumed(result.Claims.Jti, out var consumed))
        {
            return (false, "identity.invalid_grant", null);
        }
        if (consumed)
        {
            return (false, "identity.replay_grant", null);
        }
        return (true, null, result.Claims);
    }

    /// <summary>
    /// Matches four known prefixes ordinally, so extra text after the code is allowed and only the
    /// bare code is returned. No match returns false, the catch filters reject the exception, and
    /// it propagates.
    /// </summary>
    private static bool TryMapInstallationError(InvalidOperationException ex, out string code)
    {
        code = "";
        var msg = ex.Message ?? "";
        if (msg.StartsWith("identity.installation_key_missing", StringComparison.Ordinal))
        {
            code = "identity.installation_key_missing";
            return true;
        }
        if (msg.StartsWith("identity.installation_lock_unavailable", StringComparison.Ordinal))
        {
            code = "identity.installation_lock_unavailable";
            return true;
        }
        if (msg.StartsWith("identity.installation_registration_missing", StringComparison.Ordinal))
        {
            code = "identity.installation_registration_missing";
            return true;
        }
        if (msg.StartsWith("identity.installation_broken", StringComparison.Ordinal))
        {
            code = "identity.installation_broken";
            return true;
        }
        return false;
    }
}
