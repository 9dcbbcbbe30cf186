namespace CalneRel.Core.Identity;

/// <summary>
/// The one-email recovery state machine as a deterministic pure function. This is the
/// recovery MIRROR of <see cref="EnrollmentPolicy"/>.
///
/// <list type="number">
///   <item><b>Recovery ends at its own step.</b> A successful recovery is
///         <see cref="RecoveryStep.PasswordUpdated"/>.</item>
///   <item><b>There is no skip route.</b> Recovery has exactly one path: verify, set a
///         password, finish.</item>
/// </list>
/// </summary>
public static class RecoveryPolicy
{
    /// <summary>
    /// Returns the next step for (<c>from, action</c>), or false when the action is not
    /// permitted from that step.
    ///
    /// <para><see cref="RecoveryAction.MarkNeutral"/> is deliberately preflight-only: it is
    /// admitted from <see cref="RecoveryStep.Request"/> and nowhere else.</para>
    /// </summary>
    public static bool CanTransition(RecoveryStep from, RecoveryAction action, out RecoveryStep next)
    {
        // A refused transition leaves the out value at the current step.
        next = from;

        switch (from, action)
        {
            case (RecoveryStep.Request, RecoveryAction.Submit):
                next = RecoveryStep.AwaitingOtp;
                return true;

            // Reached only from Request, so a neutral outcome cannot follow an issued code.
            case (RecoveryStep.Request, RecoveryAction.MarkNeutral):
                next = RecoveryStep.NeutralAccepted;
                return true;

            case (RecoveryStep.AwaitingOtp, RecoveryAction.Resend):
                next = RecoveryStep.AwaitingOtp;
                return true;

            case (RecoveryStep.AwaitingOtp, RecoveryAction.SubmitOtp):
                next = RecoveryStep.AwaitingOtp; // stays until the grant is accepted
                return true;

            // The only way into GrantVerified, and so the only way to a password change.
            case (RecoveryStep.AwaitingOtp, RecoveryAction.AcceptGrant):
                next = RecoveryStep.GrantVerified;
                return true;

            case (RecoveryStep.GrantVerified, RecoveryAction.ApplyLocalPassword):
                next = RecoveryStep.PasswordUpdated;
                return true;

            // Unlike enrollment, the completed end state can restart as well.
            case (RecoveryStep.Failed or RecoveryStep.NeutralAccepted or RecoveryStep.PasswordUpdated,
                  RecoveryAction.Restart):
                next = RecoveryStep.Request;
                return true;
        }

        // PasswordUpdated and NeutralAccepted are terminal: neither can fail any more.
        if (action == RecoveryAction.Fail
            && from != RecoveryStep.PasswordUpdated
            && from != RecoveryStep.NeutralAccepted)
        {
            // Failed may Fail again and stays Failed; only Restart leaves it.
            next = RecoveryStep.Failed;
            return true;
        }

        // Everything else, such as ApplyLocalPassword before the grant, is refused.
        return false;
    }

    /// <summary>
    /// The authoritative predicate: may a LOCAL PASSWORD be applied in this step?
    /// </summary>
    public static bool MayApplyLocalPassword(RecoveryStep step) =>
        step == RecoveryStep.GrantVerified;

    /// <summary>
    /// The neutral response used whenever a request succeeds but no EMAIL is delivered.
    /// </summary>
    public static string NeutralRequestMessageCode => "identity.recovery_accepted";
}
