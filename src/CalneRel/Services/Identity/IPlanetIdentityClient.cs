/*
 * Wraps the cloud identity calls for admin enrollment, password reset and grant consumption, each
 * returning an IdentityClientResult. Both flows start with a call that carries an idempotency key.
 * Resend and verify calls then take the enrollment or reset id, and verify yields a signed grant.
 * ConsumeGrantAsync is keyed by a jti.
 */
#nullable enable
namespace CalneRel.Services.Identity;

public interface IPlanetIdentityClient
{
    /// <summary>
    /// Only the two start calls take an idempotency key, and every later step is addressed by its
    /// id.
    /// </summary>
    Task<IdentityClientResult<AdminEnrollmentStartedDto>> StartAdminEnrollmentAsync(
        AdminEnrollmentRequestDto request, string idempotencyKey, CancellationToken ct = default);
    Task<IdentityClientResult<ResendAcceptedDto>> ResendEnrollmentOtpAsync(
        string enrollmentId, ResendRequestDto request, CancellationToken ct = default);
    Task<IdentityClientResult<SignedGrantResponseDto>> VerifyEnrollmentAsync(
        string enrollmentId, OtpVerifyRequestDto request, CancellationToken ct = default);

    Task<IdentityClientResult<NeutralAcceptedDto>> RequestPasswordResetAsync(
        PasswordResetRequestDto request, string idempotencyKey, CancellationToken ct = default);
    Task<IdentityClientResult<ResendAcceptedDto>> ResendPasswordResetOtpAsync(
        string resetId, ResendRequestDto request, CancellationToken ct = default);
    Task<IdentityClientResult<SignedGrantResponseDto>> VerifyPasswordResetAsync(
        string resetId, OtpVerifyRequestDto request, CancellationToken ct = default);
    /// <summary>
    /// The payload type is object, so consuming a grant returns no typed body.
    /// </summary>
    Task<IdentityClientResult<object>> ConsumeGrantAsync(
        string jti, GrantConsumeRequestDto request, CancellationToken ct = default);
}
