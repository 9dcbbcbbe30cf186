/*
 * Defines the value objects the licensing runtime passes around: clock inputs, a decision on
 * whether fiscal issuance is blocked, and a status snapshot for the UI. LicenseScopeText turns
 * scope issues and block codes into localized messages from AppResources. A
 * LicenseIssuanceDecision's Code chooses the message in BlockMessage, and its Scope supplies the
 * detailed line for scope failures.
 */
using CalneRel.Core.Licensing;
using CalneRel.Resources.Strings;

namespace CalneRel.Services.Licensing;

public sealed class LicenseClockInputs
{
    public DateTime NowUtc { get; init; }
    public DateTime? LatestFiscalUtc { get; init; }
    public DateTime? TrustedOnlineUtc { get; init; }
    public bool Advance { get; init; }
}

public sealed class LicenseIssuanceDecision
{
    public bool Block { get; init; }
    public string Code { get; init; } = "";
    public string Reason { get; init; } = "";
    public LicenseScopeResult? Scope { get; init; }
}

public sealed class LicenseUiStatus
{
    public LicenseState State { get; init; }
    public LicensePayload? Payload { get; init; }

    /// <summary>
    /// A status built without setting Code reports a missing license.
    /// </summary>
    public string Code { get; init; } = "LICENSE_MISSING";

    public string Reason { get; init; } = "";
    public LicenseScopeResult? Scope { get; init; }
    /// <summary>
    /// Defaults to true, so a status that never sets this field does not raise a warning on its
    /// own.
    /// </summary>
    public bool BusinessScopeMatches { get; init; } = true;
    public bool HasToken { get; init; }
    public bool ExpiredInGrace { get; init; }
    public DateTime? GraceEndsAtUtc { get; init; }
    public int GraceDaysRemaining { get; init; }

    public bool HasVerifiedLicense => Payload != null;
    /// <summary>
    /// A null Scope counts as not blocking; only a present scope with OkForIssuance false blocks.
    /// </summary>
    public bool ScopeBlocksIssuance => Scope is { OkForIssuance: false };

    /// <summary>
    /// Any non-Active state, a business scope mismatch or a blocking scope is enough to make the
    /// status a warning.
    /// </summary>
    public bool IsWarning => State != LicenseState.Active || !BusinessScopeMatches || ScopeBlocksIssuance;
}

public sealed class LicenseImportResult
{
    public bool Stored { get; init; }
    public LicenseUiStatus Status { get; init; } = new();
    public string Message { get; init; } = "";
}

public static class LicenseScopeText
{
    public static string Primary(LicenseScopeResult? scope) =>
        scope?.Primary is { } issue ? Line(issue) : "";

    /// <summary>
    /// Mismatch issues format the license value first and the device value second into the field's
    /// resource. Every other kind is reported as a missing value for that field. Unlisted fields
    /// fall back to the generic text.
    /// </summary>
    public static string Line(LicenseScopeIssue issue)
    {
        if (issue.Kind == LicenseScopeIssueKind.Mismatch)
        {
            return issue.Field switch
            {
                LicenseScopeField.PosId => string.Format(AppResources.LicScopeMismatchPos, issue.LicenseValue, issue.DeviceValue),
                LicenseScopeField.BranchId => string.Format(AppResources.LicScopeMismatchBranch, issue.LicenseValue, issue.DeviceValue),
                LicenseScopeField.BusinessNui => string.Format(AppResources.LicScopeMismatchNui, issue.LicenseValue, issue.DeviceValue),
                LicenseScopeField.Environment => string.Format(AppResources.LicScopeMismatchEnv, issue.LicenseValue, issue.DeviceValue),
                _ => AppResources.LicScopeGenericMismatch
            };
        }

        return issue.Field switch
        {
            LicenseScopeField.PosId => AppResources.LicScopeMissingPos,
            LicenseScopeField.BranchId => AppResources.LicScopeMissingBranch,
            LicenseScopeField.BusinessNui => AppResources.LicScopeMissingNui,
            LicenseScopeField.Environment => AppResources.LicScopeMissingEnv,
            _ => AppResources.LicScopeGenericIncomplete
        };
    }

    public static string Full(LicenseScopeResult? scope)
    {
        string line = Primary(scope);
        // The action-needed sentence is added only after a real issue line, so a null scope or a
        // scope without a primary issue gives "".
        return string.IsNullOrEmpty(line) ? "" : line + " " + AppResources.LicScopeActionNeeded;
    }

    /// <summary>
    /// For scope codes, an empty Full result falls back to the generic blocked message. An unknown
    /// signing key gets the no-production-key text only when no production keys are configured and
    /// QA keys are not trusted.
    /// </summary>
    public static string BlockMessage(LicenseIssuanceDecision d) => d.Code switch
    {
        "LICENSE_SCOPE_MISMATCH" or "LICENSE_SCOPE_INCOMPLETE" =>
            Full(d.Scope) is { Length: > 0 } full ? full : AppResources.LicenseBlockedIssuanceMsg,
        "LICENSE_CLOCK_ROLLBACK" or "LICENSE_CLOCK_DRIFT" => AppResources.LicMsgClockUntrusted,
        "LICENSE_UNKNOWN_KEY" => LicenseSigningKeys.ProductionTrusted.Count == 0 && !LicenseSigningKeys.QaKeysTrusted
            ? AppResources.LicMsgNoProductionKey
            : AppResources.LicenseBlockedIssuanceMsg,
        _ => AppResources.LicenseBlockedIssuanceMsg
    };
}
