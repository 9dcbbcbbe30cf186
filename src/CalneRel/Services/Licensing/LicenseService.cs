using System;
using System.Threading.Tasks;
using CalneRel.Core;
using CalneRel.Core.Fiscal;
using CalneRel.Core.Licensing;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Licensing;

/// <summary>
/// Implementimi i <see cref="ILicenseService"/>: ngarkon/validon përmes
/// <see cref="LicenseValidator"/> dhe ruan me <see cref="LicenseStorage"/>.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private readonly IPreferencesService _prefs;

    public LicenseService(IPreferencesService prefs)
    {
        _prefs = prefs;
    }

    /// <summary>
    /// Any exception ends in a Missing status, so the status screen never throws.
    /// </summary>
    public async Task<LicenseUiStatus> GetStatusAsync()
    {
        try
        {
            // Captured once so validation, grace and the clock check all use the same instant.
            var now = DateTime.UtcNow;
            var text = await LicenseStorage.ReadAsync().ConfigureAwait(false);
            var expect = await ExpectationAsync().ConfigureAwait(false);
            var result = LicenseValidator.Validate(text, LicenseSigningKeys.Trusted, now, expect);
            var scope = result.HasVerifiedLicense
                ? LicenseScopePolicy.EvaluateForIssuance(result.Payload, expect)
                : null;
            var grace = LicenseEnforcementPolicy.DescribeGrace(result, now,
                await GraceDaysAsync().ConfigureAwait(false));

            // dep.31/3: treat a rollback as if online verification were due
            // for re-check (honest offline window — documented). The status
            // screen mirrors the behaviour the issuance gate enforces, so a
            // PC date rollback cannot be used to hide expiry on the screen.
            if (grace.ExpiredInGrace)
            {
                var storedHw = await ReadHighWaterAsync().ConfigureAwait(false);
                // Read-only check against the stored mark, with no trusted online time; only
                // EvaluateForIssuanceAsync ever advances the mark.
                var clock = LicenseClockPolicy.Evaluate(now, storedHw, null);
                // On a detected rollback the grace view collapses to zero days, so the screen
                // shows the licence as expired rather than in grace.
                if (clock.Block)
                    grace = grace with
                    {
                        ExpiredInGrace = false,
                        GraceDaysRemaining = 0
                    };
            }
            // HasToken is checked separately from the text, so a whitespace-only token file gives
            // a null text with HasToken still true.
            return Map(result, LicenseStorage.HasToken, scope, grace);
        }
        catch (Exception)
        {
            return new LicenseUiStatus
                { State = LicenseState.Missing, Code = "LICENSE_MISSING", HasToken = false };
        }
    }

    public async Task<LicenseImportResult> ImportAsync(string tokenText)
    {
        // Null input is treated as empty; the trimmed text is what gets validated and stored.
        var text = (tokenText ?? "").Trim();
        // Outside the try because ExpectationAsync catches its own failures and falls back to an
        // empty expectation.
        var expect = await ExpectationAsync().ConfigureAwait(false);
        LicenseValidationResult result;
        try
        {
            result = LicenseValidator.Validate(text, LicenseSigningKeys.Trusted, DateTime.UtcNow, expect);
        }
        catch (Exception ex)
        {
            // M-05/T-lic-baseline F3: a context-policy throw is now fail-closed
            // — never stored as valid, never a blank-expectation fallback.
            return new LicenseImportResult
            {
                Stored = false,
                Status = Map(LicenseValidator.Validate(null, LicenseSigningKeys.Trusted, DateTime.UtcNow),
                    LicenseStorage.HasToken),
                Message = ex.Message
            };
        }

        // Unverified licences are not persisted; the previous licence, if
        // any, stays in place and the operator gets the verifier's reason.
        var scope = result.HasVerifiedLicense
            ? LicenseScopePolicy.EvaluateForIssuance(result.Payload, expect)
            : null;
        if (!result.HasVerifiedLicense)
        {
            // Nothing is written; Status describes the rejected text, while HasToken still reports
            // any earlier token file.
            return new LicenseImportResult
            {
                Stored = false,
                Status = Map(result, LicenseStorage.HasToken, scope),
                Message = result.Reason
            };
        }

        // Only verified text reaches disk. If the write fails, Stored is false and HasToken falls
        // back to whatever file was already present.
        var stored = await LicenseStorage.WriteAsync(text).ConfigureAwait(false);
        return new LicenseImportResult
        {
            Stored = stored,
            Status = Map(result, stored || LicenseStorage.HasToken, scope),
            Message = result.Reason
        };
    }

    public async Task<LicenseUiStatus> RemoveAsync()
    {
        LicenseStorage.Delete();
        return await GetStatusAsync().ConfigureAwait(false);
    }

    public async Task<LicenseIssuanceDecision> EvaluateForIssuanceAsync(LicenseClockInputs? clock = null)
    {
        // dep.31/3 contract: clock/grace/store failures are ALLOW (business
        // continuity, documented residual risk) — never a transaction error.
        try
        {
            // Without clock inputs the current UTC time is used and the mark is never persisted,
            // because the advance below requires a non-null clock.
            var now = clock?.NowUtc ?? DateTime.UtcNow;
            var text = await LicenseStorage.ReadAsync().ConfigureAwait(false);

            // M-05: the active context (fiscal_business_id + branch) must
            // match the license's nuis/BranchId/ApplicationId — a valid
            // signature alone is no longer enough for issuance.
            var expect = await ExpectationAsync().ConfigureAwait(false);
            var result = LicenseValidator.Validate(text, LicenseSigningKeys.Trusted, now, expect);
            // T-ops IMPORTANT: the scope the gate acts on is the FULL v2
            // policy. Evaluating only the legacy 3-tuple reported "allowed"
            // for an environment/application-mismatched license that the
            // gate then blocked; the UI and the gate must agree.
            var scope = LicenseScopePolicy.EvaluateForIssuance(result.Payload, expect);

            // dep.31/3: advance the persisted high-water mark with the newest
            // evidence of real time available to ATK itself: now, a server
            // time proven over a certified channel, and the fiscal date
            // ATK/BH already accepted. The mark only ever moves forward; a
            // PC-clock rollback below it can then no longer make an expired
            // license look valid (explicit offline-window trade-off).
            var storedHw = await ReadHighWaterAsync().ConfigureAwait(false);
            // The candidate mark combines the stored mark with fiscal and trusted-online evidence,
            // but not now, so the PC clock cannot vouch for itself before evaluation.
            var candidateHw = LicenseClockPolicy.AdvanceHighWater(storedHw,
                clock?.LatestFiscalUtc, clock?.TrustedOnlineUtc);
            // MinValue means no evidence at all; it becomes null so Evaluate sees no mark.
            var hw = candidateHw == DateTime.MinValue ? (DateTime?)null : candidateHw;
            var clockResult = LicenseClockPolicy.Evaluate(now, hw, clock?.TrustedOnlineUtc);

            var decision = LicenseEnforcementPolicy.DecideForNewIssuance(result, scope, clockResult, now,
                await GraceDaysAsync().ConfigureAwait(false));

            // Advances only when the caller asked and the clock check did not block; a blocked
            // evaluation leaves the stored mark unchanged.
            if (clock != null && clock.Advance && !clockResult.Block)
            {
                // This time now is included, so after a non-blocked evaluation the mark catches up
                // with the PC clock.
                var newHw = LicenseClockPolicy.AdvanceHighWater(storedHw, now, clock.LatestFiscalUtc, clock.TrustedOnlineUtc);
                // Writes only on a strict increase, so an unchanged mark costs no preference
                // write.
                if (newHw != DateTime.MinValue
                    && (storedHw == null || newHw > storedHw.Value))
                    await WriteHighWaterAsync(newHw).ConfigureAwait(false);
            }

            return new LicenseIssuanceDecision
            {
                Block = decision.Block, Code = decision.Code, Reason = decision.Reason, Scope = scope
            };
        }
        catch (Exception)
        {
            // Scope stays null on this path.
            return new LicenseIssuanceDecision { Block = false, Code = "LICENSE_VALID", Reason = "evaluation error → allow" };
        }
    }

    /// <summary>
    /// Returns 14 days both when the preference is unset and when reading it fails.
    /// </summary>
    private async Task<int> GraceDaysAsync()
    {
        try { return await _prefs.GetAsync("license.grace_days", 14).ConfigureAwait(false); }
        catch { return 14; }
    }

    /// <summary>
    /// Branch and POS default to "1" when unset and the NUI to empty; any failure yields a blank
    /// expectation.
    /// </summary>
    private async Task<LicenseScopeExpectation> ExpectationAsync()
    {
        try
        {
            // A null preference value becomes empty before trimming.
            var nui = (await _prefs.GetAsync("fiscal_business_id", "").ConfigureAwait(false) ?? "").Trim();
            var branch = (await _prefs.GetAsync("fiscal_branch_id", "1").ConfigureAwait(false) ?? "").Trim();
            var pos = (await _prefs.GetAsync("fiscal_pos_id", "1").ConfigureAwait(false) ?? "").Trim();
            // T-ops IMPORTANT: environment/application scope are enforced
            // end-to-end, matching the fiscal channel ATK actually signs for.
            var env = FiscalArtifactChannel.Current;
            var appId = AtkApplicationIdentity.Value;
            return new LicenseScopeExpectation
                { BusinessNui = nui, BranchId = branch, PosId = pos, ApplicationId = appId, Environment = env };
        }
        catch
        {
            return new LicenseScopeExpectation();
        }
    }

    /// <summary>dep.31/3 persisted UTC high-water mark (local preference).</summary>
    private const string HighWaterKey = "license.clock.high_water_utc";

    private async Task<DateTime?> ReadHighWaterAsync()
    {
        try
        {
            var raw = await _prefs.GetAsync(HighWaterKey, "").ConfigureAwait(false);
            // Marks written by WriteHighWaterAsync end in Z and parse as UTC. SpecifyKind only
            // relabels the kind and never converts the value.
            return string.IsNullOrWhiteSpace(raw)
                   || !DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
                ? null
                : DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        }
        catch (Exception) { return null; }
    }

    private async Task WriteHighWaterAsync(DateTime utc)
    {
        // Round-trip "O" format with a Z suffix, which the RoundtripKind parse in
        // ReadHighWaterAsync reads back.
        try { await _prefs.SetAsync(HighWaterKey, DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("O", System.Globalization.CultureInfo.InvariantCulture)).ConfigureAwait(false); }
        catch (Exception) { /* clock persistence is a defence-in-depth; never throw */ }
    }

    /// <summary>
    /// Without grace the status reports not in grace with zero days; scope is null when not
    /// supplied.
    /// </summary>
    private static LicenseUiStatus Map(LicenseValidationResult r, bool hasToken, LicenseScopeResult? scope = null, LicenseGraceInfo? grace = null) =>
        new()
        {
            State = r.State,
            Code = r.Code,
            Reason = r.Reason,
            Payload = r.Payload,
            BusinessScopeMatches = r.BusinessScopeMatches,
            Scope = scope,
            HasToken = hasToken,
            ExpiredInGrace = grace?.ExpiredInGrace ?? false,
            GraceEndsAtUtc = grace?.GraceEndsUtc,
            GraceDaysRemaining = grace?.GraceDaysRemaining ?? 0
        };
}
