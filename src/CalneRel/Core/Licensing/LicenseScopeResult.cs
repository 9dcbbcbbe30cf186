#nullable enable

namespace CalneRel.Core.Licensing;

/// <summary>
/// The licence's signed scope checked against this device's configuration, for new issuance
/// (<see cref="LicenseEnforcementPolicy.DecideForNewIssuance(LicenseValidationResult, LicenseScopeResult, LicenseClockResult, System.DateTime, int)"/>).
/// </summary>
public sealed record LicenseScopeResult
{
    /// <summary>A scope with no issue.</summary>
    public static LicenseScopeResult Ok { get; } = new() { OkForIssuance = true };

    public bool OkForIssuance { get; init; }
    public bool HasMismatch { get; init; }

    /// <summary>The issue shown first, or null when there is none.</summary>
    public LicenseScopeIssue? Primary { get; init; }
}

/// <summary>One scope field the licence and the device disagree on, or that one of them lacks.</summary>
public sealed record LicenseScopeIssue(
    LicenseScopeIssueKind Kind,
    LicenseScopeField Field,
    string? LicenseValue,
    string? DeviceValue);

public enum LicenseScopeIssueKind
{
    Missing,
    Mismatch,
}

public enum LicenseScopeField
{
    BusinessNui,
    BranchId,
    PosId,
    Environment,
}
