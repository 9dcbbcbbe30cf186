#nullable enable

namespace CalneRel.Core.Licensing;

/// <summary>
/// The licence's signed scope (business, branch, POS, environment) against this device's, for new
/// issuance. A field the device expects that the licence or the device lacks makes the scope
/// incomplete; a field both name differently is a mismatch, reported first.
/// </summary>
public static class LicenseScopePolicy
{
    public static LicenseScopeResult EvaluateForIssuance(LicensePayload? payload, LicenseScopeExpectation expect)
    {
        if (payload is null)
            return new LicenseScopeResult { OkForIssuance = false };

        var issues = new List<LicenseScopeIssue>();
        Check(issues, LicenseScopeField.BusinessNui, payload.BusinessNui, expect.BusinessNui);
        Check(issues, LicenseScopeField.BranchId, payload.BranchId, expect.BranchId);
        Check(issues, LicenseScopeField.PosId, payload.PosId, expect.PosId);
        Check(issues, LicenseScopeField.Environment, payload.Environment, expect.Environment);

        if (issues.Count == 0)
            return LicenseScopeResult.Ok;

        var mismatch = issues.FirstOrDefault(i => i.Kind == LicenseScopeIssueKind.Mismatch);
        return new LicenseScopeResult
        {
            OkForIssuance = false,
            HasMismatch = mismatch is not null,
            Primary = mismatch ?? issues[0],
        };
    }

    private static void Check(List<LicenseScopeIssue> issues, LicenseScopeField field, string licence, string? device)
    {
        // A field the app sets no expectation for is not checked.
        if (device is null)
            return;
        var l = licence?.Trim() ?? "";
        var d = device.Trim();
        if (l.Length == 0 || d.Length == 0)
            issues.Add(new LicenseScopeIssue(LicenseScopeIssueKind.Missing, field, l, d));
        else if (!string.Equals(l, d, StringComparison.OrdinalIgnoreCase))
            issues.Add(new LicenseScopeIssue(LicenseScopeIssueKind.Mismatch, field, l, d));
    }
}
