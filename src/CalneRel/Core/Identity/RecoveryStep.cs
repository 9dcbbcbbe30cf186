namespace CalneRel.Core.Identity;

/// <summary>The steps of the one-email recovery flow (<see cref="RecoveryPolicy"/>).</summary>
public enum RecoveryStep
{
    Request,
    AwaitingOtp,
    NeutralAccepted,
    GrantVerified,
    PasswordUpdated,
    Failed,
}

/// <summary>The moves between <see cref="RecoveryStep"/>s.</summary>
public enum RecoveryAction
{
    Submit,
    MarkNeutral,
    Resend,
    SubmitOtp,
    AcceptGrant,
    ApplyLocalPassword,
    Restart,
    Fail,
}
