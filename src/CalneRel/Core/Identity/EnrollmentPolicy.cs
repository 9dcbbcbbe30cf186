namespace CalneRel.Core.Identity;

/// <summary>
/// The one-email enrollment state machine as a deterministic pure function.
///
/// <para>Because the policy is pure, "no local account before verification" is proven by
/// the state graph rather than by a reviewer reading one page.</para>
/// </summary>
public static class EnrollmentPolicy
{
    /// <summary>
    /// Returns the next step for (<c>from, action</c>), or false when the action is not
    /// permitted from that step.
    ///
    /// <para>Any step except <see cref="EnrollmentStep.LocalAdminCreated"/> may
    /// <see cref="EnrollmentAction.Fail"/>; from <see cref="EnrollmentStep.Failed"/> the only
    /// other move is <see cref="EnrollmentAction.Restart"/>.</para>
    /// </summary>
    public static bool CanTransition(EnrollmentStep from, EnrollmentAction action, out EnrollmentStep next)
    {
        // On a refused transition the out value is the unchanged step, never a partial move.
        next = from;

        // Explicit pairs are checked before the generic Fail rule; none of them uses Fail, so
        // order does not change the result.
        switch (from, action)
        {
            case (EnrollmentStep.CollectCredentials, EnrollmentAction.Submit):
                next = EnrollmentStep.AwaitingEmailVerification;
                return true;

            case (EnrollmentStep.AwaitingEmailVerification, EnrollmentAction.Resend):
                next = EnrollmentStep.AwaitingEmailVerification;
                return true;

            case (EnrollmentStep.AwaitingEmailVerification, EnrollmentAction.SubmitOtp):
                // A submitted code alone does not advance; only AcceptGrant does.
                next = EnrollmentStep.AwaitingEmailVerification; // stays until the grant is accepted
                return true;

            case (EnrollmentStep.AwaitingEmailVerification, EnrollmentAction.AcceptGrant):
                next = EnrollmentStep.GrantVerified;              // <- the ONLY door to GrantVerified
                return true;

            case (EnrollmentStep.GrantVerified, EnrollmentAction.CreateLocalAdmin):
                next = EnrollmentStep.LocalAdminCreated;
                return true;

            // Restart is admitted from Failed only; LocalAdminCreated has no way back.
            case (EnrollmentStep.Failed, EnrollmentAction.Restart):
                next = EnrollmentStep.CollectCredentials;
                return true;
        }

        // Failure is available from every step except LocalAdminCreated.
        if (action == EnrollmentAction.Fail && from != EnrollmentStep.LocalAdminCreated)
        {
            // Failed can itself Fail again, and stays Failed.
            next = EnrollmentStep.Failed;
            return true;
        }

        // Every pair not listed, including any action from LocalAdminCreated, is refused.
        return false;
    }

    /// <summary>
    /// The authoritative predicate: may a LOCAL administrative user be created in this step?
    /// </summary>
    public static bool MayCreateLocalAdmin(EnrollmentStep step) =>
        step == EnrollmentStep.GrantVerified;

    /// <summary>
    /// Does this step of the flow need the Cloud?
    /// </summary>
    public static bool RequiresOnline(EnrollmentStep step) =>
        step is EnrollmentStep.CollectCredentials
            or EnrollmentStep.AwaitingEmailVerification
            or EnrollmentStep.GrantVerified;
}
