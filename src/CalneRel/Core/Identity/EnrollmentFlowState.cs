using System;

namespace CalneRel.Core.Identity;

/// <summary>
/// The state of the one-email enrollment flow — the application-side counterpart of
/// <see cref="EnrollmentStep"/>.
///
/// <para>A VALUE, with explicit transitions: "no local account before verification" is
/// provable by the state graph rather than by a reviewer reading one page.</para>
///
/// <para>Every transition returns a NEW state. Nothing here mutates.</para>
/// </summary>
public readonly record struct EnrollmentFlowState
{
    /// <summary>
    /// Default struct value has Step at the enum default and null strings; use Start() for a
    /// well-formed beginning.
    /// </summary>
    public EnrollmentStep Step { get; private init; }

    /// <summary>The email the challenge was issued for.</summary>
    public string Email { get; private init; }

    /// <summary>Set ONLY after the grant is verified — never guessed from the email.</summary>
    public string LocalUsername { get; private init; }

    /// <summary>
    /// Trimmed; an empty full name is accepted here.
    /// </summary>
    public string FullName { get; private init; }

    /// <summary>Set once the grant is accepted; dropped again on completion.</summary>
    public IdentityGrantClaims Grant { get; private init; }

    /// <summary>
    /// Set by Working and Applying, cleared by every result transition, so the Can* predicates
    /// refuse input meanwhile.
    /// </summary>
    public bool Busy { get; private init; }

    /// <summary>
    /// A STABLE CODE, never user-facing text. Presentation resolves it to a message.
    /// </summary>
    public string ErrorCode { get; private init; }

    /// <summary>
    /// Null means a resend is allowed at once.
    /// </summary>
    public DateTimeOffset? ResendAvailableAt { get; private init; }

    /// <summary>The flow's beginning — nothing submitted, nothing verified.</summary>
    public static EnrollmentFlowState Start() => new()
    {
        Step = EnrollmentStep.CollectCredentials, Email = "", LocalUsername = "", FullName = "",
    };

    /// <summary>
    /// May a LOCAL ADMINISTRATOR be created right now? The single predicate for the
    /// password page's visibility.
    /// </summary>
    public bool AcceptsPassword => Step == EnrollmentStep.GrantVerified;

    /// <summary>May the identity form be submitted?</summary>
    public bool CanSubmitIdentity => !Busy && Step == EnrollmentStep.CollectCredentials;

    /// <summary>May the code form be submitted?</summary>
    public bool CanSubmitCode => !Busy && Step == EnrollmentStep.AwaitingEmailVerification;

    /// <summary>
    /// May the PASSWORD form be submitted?
    /// </summary>
    public bool CanSubmitPassword => !Busy && Step == EnrollmentStep.GrantVerified;

    /// <summary>
    /// The resend instant itself counts as available.
    /// </summary>
    public bool CanResend(DateTimeOffset now) =>
        !Busy && Step == EnrollmentStep.AwaitingEmailVerification && (ResendAvailableAt is null || ResendAvailableAt <= now);

    /// <summary>
    /// Records the trimmed email. The step is unchanged, and NOTHING about its owner is
    /// established yet.
    /// </summary>
    public EnrollmentFlowState WithEmail(string email) => this with { Email = (email ?? "").Trim() };

    /// <summary>
    /// Names the local account. The username has NO default derived from the email, and
    /// naming is only permitted once the grant is verified.
    /// </summary>
    public EnrollmentFlowState WithLocalAccount(string username, string fullName)
    {
        // Naming before verification throws rather than returning state, so a caller cannot stage
        // a username early.
        if (Step != EnrollmentStep.GrantVerified)
            throw new InvalidOperationException(
                "The local account is named after the email is verified, not before.");

        return this with
        {
            LocalUsername = (username ?? "").Trim(),
            FullName = (fullName ?? "").Trim(),
        };
    }

    /// <summary>
    /// Clears any previous error so a stale code is not shown during the new attempt.
    /// </summary>
    public EnrollmentFlowState Working() => this with { Busy = true, ErrorCode = null };

    /// <summary>
    /// Leaves Step unchanged; only LocalApplyFailed moves the step.
    /// </summary>
    public EnrollmentFlowState Failed(string errorCode) => this with { Busy = false, ErrorCode = errorCode };

    // ── Transitions returning state ──────────────────────────────────────

    public EnrollmentFlowState CodeSent(DateTimeOffset? resendAvailableAt) => this with
    {
        Step = EnrollmentStep.AwaitingEmailVerification, Busy = false, ErrorCode = null,
        ResendAvailableAt = resendAvailableAt,
    };

    /// <summary>
    /// Step unchanged: a resend never advances the flow.
    /// </summary>
    public EnrollmentFlowState Resent(DateTimeOffset? resendAvailableAt) => this with
    {
        Busy = false, ErrorCode = null, ResendAvailableAt = resendAvailableAt,
    };

    /// <summary>
    /// Does not check the current step; EnrollmentPolicy.CanTransition is the guard for that.
    /// </summary>
    public EnrollmentFlowState GrantAccepted(IdentityGrantClaims grant)
    {
        // A null grant would make LocalApplyFailed send the flow back to verification.
        ArgumentNullException.ThrowIfNull(grant);

        return this with
        {
            Step = EnrollmentStep.GrantVerified,
            Grant = grant,
            Busy = false,
            ErrorCode = null,
            ResendAvailableAt = null,
        };
    }

    /// <summary>
    /// Same as Working; named for the local-apply phase.
    /// </summary>
    public EnrollmentFlowState Applying() => this with { Busy = true, ErrorCode = null };

    /// <summary>
    /// After this, WithLocalAccount throws and no Can* predicate is true.
    /// </summary>
    public EnrollmentFlowState Completed() => this with
    {
        Step = EnrollmentStep.LocalAdminCreated, Busy = false, ErrorCode = null,
        // Drop the grant: the account exists.
        Grant = null,
    };

    /// <summary>
    /// A declined local apply: goes BACK to GrantVerified when a grant is held, so the
    /// password can be submitted again.
    /// </summary>
    public EnrollmentFlowState LocalApplyFailed(string errorCode) => this with
    {
        // Without a grant the flow returns to email verification instead.
        Step = Grant is null ? EnrollmentStep.AwaitingEmailVerification : EnrollmentStep.GrantVerified,
        Busy = false,
        ErrorCode = errorCode,
    };

    /// <summary>
    /// Everything is discarded, including any grant and entered email.
    /// </summary>
    public EnrollmentFlowState Cancelled() => Start();
}
