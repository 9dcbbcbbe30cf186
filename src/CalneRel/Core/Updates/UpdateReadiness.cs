namespace CalneRel.Core.Updates;

/// <summary>
/// Whether this installation may be replaced, and — when it may not — why in a
/// single named sentence. <c>Outcome</c> is machine-readable for the
/// deployment-status record; <c>Code</c> is the operator-safe explanation,
/// never a stack trace or a path.
/// </summary>
public sealed record UpdateReadiness
{
    /// <summary>
    /// required forces every construction to name an outcome; Blocked and ReadyNow are the two
    /// shapes used here.
    /// </summary>
    public required UpdateReadinessOutcome Outcome { get; init; }

    /// <summary>
    /// Operator-safe reason code. The UI localizes the sentence from this; a
    /// caller never receives prose that only makes sense in one language.
    /// </summary>
    public required string Code { get; init; }

    /// <summary>
    /// How many coupons the count refers to — for the two coupon outcomes,
    /// not as a figure anyone is asked to decide on.
    /// </summary>
    public int Count { get; init; }

    /// <summary>
    /// Ready is decided by Outcome alone, never by Code or Count.
    /// </summary>
    public bool IsReady => Outcome == UpdateReadinessOutcome.Ready;

    public static UpdateReadiness ReadyNow() => new()
    {
        Outcome = UpdateReadinessOutcome.Ready,
        Code = "update.ready_to_install"
    };

    /// <summary>
    /// Count stays 0 unless the caller passes one; only the two coupon outcomes do.
    /// </summary>
    public static UpdateReadiness Blocked(
        UpdateReadinessOutcome outcome,
        string code,
        int count = 0)
        => new() { Outcome = outcome, Code = code, Count = count };
}
