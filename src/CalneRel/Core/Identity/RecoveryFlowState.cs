using System;

namespace CalneRel.Core.Identity;

/// <summary>
/// The state of the one-email recovery flow — the application-side counterpart of
/// <see cref="RecoveryStep"/>, mirroring <see cref="EnrollmentFlowState"/>.
///
/// <para>Every transition returns a NEW state. Nothing here mutates.</para>
/// </summary>
public readonly record struct RecoveryFlowState
{
    public RecoveryStep Step { get; private init; }

    /// <summary>The email the reset was requested for.</summary>
    public string Email { get; private init; }

    /// <summary>The local account the reset was requested for.</summary>
    public string LocalUsername { get; private init; }

    /// <summary>Set once the grant is accepted; dropped again on completion.</summary>
    public IdentityGrantClaims? Grant { get; private init; }

    /// <summary>Set by Working and Applying, cleared by every result transition.</summary>
    public bool Busy { get; private init; }

    /// <summary>A STABLE CODE, never user-facing text.</summary>
    public string? ErrorCode { get; private init; }

    /// <summary>Null means a resend is allowed at once.</summary>
    public DateTimeOffset? ResendAvailableAt { get; private init; }

    /// <summary>The flow's beginning — nothing requested, nothing verified.</summary>
    public static RecoveryFlowState Start() => new()
    {
        Step = RecoveryStep.Request, Email = "", LocalUsername = "",
    };

    /// <summary>May a new LOCAL PASSWORD be set right now?</summary>
    public bool AcceptsPassword => Step == RecoveryStep.GrantVerified;

    public bool CanResend(DateTimeOffset now) =>
        !Busy && Step == RecoveryStep.AwaitingOtp && (ResendAvailableAt is null || ResendAvailableAt <= now);

    /// <summary>Records the trimmed email and username; the step is unchanged.</summary>
    public RecoveryFlowState WithAccount(string email, string username) => this with
    {
        Email = (email ?? "").Trim(),
        LocalUsername = (username ?? "").Trim(),
    };

    public RecoveryFlowState Working() => this with { Busy = true, ErrorCode = null };

    /// <summary>Leaves Step unchanged; only LocalApplyFailed moves the step.</summary>
    public RecoveryFlowState Failed(string? errorCode) => this with { Busy = false, ErrorCode = errorCode };

    public RecoveryFlowState CodeSent(DateTimeOffset? resendAvailableAt) => this with
    {
        Step = RecoveryStep.AwaitingOtp, Busy = false, ErrorCode = null,
        ResendAvailableAt = resendAvailableAt,
    };

    /// <summary>Step unchanged: a resend never advances the flow.</summary>
    public RecoveryFlowState Resent(DateTimeOffset? resendAvailableAt) => this with
    {
        Busy = false, ErrorCode = null, ResendAvailableAt = resendAvailableAt,
    };

    public RecoveryFlowState GrantAccepted(IdentityGrantClaims grant)
    {
        ArgumentNullException.ThrowIfNull(grant);

        return this with
        {
            Step = RecoveryStep.GrantVerified,
            Grant = grant,
            Busy = false,
            ErrorCode = null,
            ResendAvailableAt = null,
        };
    }

    public RecoveryFlowState Applying() => this with { Busy = true, ErrorCode = null };

    public RecoveryFlowState Completed() => this with
    {
        Step = RecoveryStep.PasswordUpdated, Busy = false, ErrorCode = null,
        Grant = null,
    };

    /// <summary>
    /// Goes BACK to GrantVerified when a grant is held, so the password can be submitted again;
    /// without a grant the flow returns to the code step.
    /// </summary>
    public RecoveryFlowState LocalApplyFailed(string? errorCode) => this with
    {
        Step = Grant is null ? RecoveryStep.AwaitingOtp : RecoveryStep.GrantVerified,
        Busy = false,
        ErrorCode = errorCode,
    };

    /// <summary>Everything is discarded, including any grant and entered email.</summary>
    public RecoveryFlowState Cancelled() => Start();
}
