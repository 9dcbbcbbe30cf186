using System;

namespace CalneRel.Core.Identity;

/// <summary>What a received identity grant must match to be accepted locally.</summary>
public sealed class IdentityGrantExpectation
{
    public string ExpectedPurpose { get; init; } = "";
    public string ExpectedInstallationId { get; init; } = "";

    /// <summary>Null sets no expectation for the account.</summary>
    public string? ExpectedAccountId { get; init; }

    /// <summary>Null sets no expectation for the local username.</summary>
    public string? ExpectedLocalUsername { get; init; }

    public DateTime UtcNow { get; init; }
    public bool AlreadyConsumed { get; init; }
}
