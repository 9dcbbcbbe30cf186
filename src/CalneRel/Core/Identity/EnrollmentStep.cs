namespace CalneRel.Core.Identity;

/// <summary>The steps of the one-email enrollment flow (<see cref="EnrollmentPolicy"/>).</summary>
public enum EnrollmentStep
{
    CollectCredentials,
    AwaitingEmailVerification,
    GrantVerified,
    LocalAdminCreated,
    Failed,
}

/// <summary>The moves between <see cref="EnrollmentStep"/>s.</summary>
public enum EnrollmentAction
{
    Submit,
    Resend,
    SubmitOtp,
    AcceptGrant,
    CreateLocalAdmin,
    Restart,
    Fail,
}
