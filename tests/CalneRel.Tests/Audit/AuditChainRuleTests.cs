/*
 * Table-drives the audit chain's pure decision functions, with no database. Startup cases combine
 * a stored state string, committed and pending anchors, what was found at the pending seq, and the
 * current head seq and hash. Each case checks the chosen action and cause, and that a head comes
 * back only for Healthy or PromotePending. Append-guard cases check the refusal given before an
 * append. Activation and verdict cases check when a pending activation may complete and which
 * verdict counts as reassuring.
 */
using CalneRel.Core.Audit;

namespace CalneRel.Tests.Audit;

/// <summary>
/// The pure rules the audit chain runs on at start and before each append: every branch, with an
/// anchor shaped as the chain's own writers shape it (kind AuditLog, version 3).
/// </summary>
public sealed class AuditChainRuleTests
{
    /// <summary>
    /// The instance id and seal passed to each decision; anchors built with Anchor match both
    /// unless a case overrides them with a with-expression.
    /// </summary>
    private const string Instance = "db-1";
    private const string Seal = "seal";

    /// <summary>
    /// Builds an anchor with this instance and seal, kind AuditLog and version 3, so each case
    /// departs from a sound anchor in one field only.
    /// </summary>
    private static AuditChainAnchor Anchor(long seq, string hash) => new()
    {
        DatabaseInstanceId = Instance,
        Kind = AuditChainKind.AuditLog,
        ChainVersion = 3,
        Seq = seq,
        RowHash = hash,
        LegacySeal = Seal,
    };

    /// <summary>
    /// Committed head at seq 10, and a pending append one step after it at seq 11.
    /// </summary>
    private static readonly AuditChainAnchor C10 = Anchor(10, "h10");
    private static readonly AuditChainAnchor P11 = Anchor(11, "h11");

    /// <summary>
    /// Columns: label, stored state, committed anchor, pending anchor, what was found at the
    /// pending seq, head seq, head hash, expected action and cause. The state is matched by exact
    /// text, so "active" in lower case is unrecognised while "Active" is accepted.
    /// </summary>
    public static TheoryData<string, string?, AuditChainAnchor?, AuditChainAnchor?, PendingRowObservation, long, string,
        AuditChainStartupAction, AuditChainRecoveryCause> StartupCases => new()
    {
        { "fresh", null, null, null, PendingRowObservation.Missing, 0, Seal, AuditChainStartupAction.NotActivated, AuditChainRecoveryCause.None },
        { "legacy with anchor", "Legacy", C10, null, PendingRowObservation.Missing, 10, "h10", AuditChainStartupAction.RecoveryRequired, AuditChainRecoveryCause.AnchorOnUnactivatedDatabase },
        { "activation pending", "ActivationPending", null, null, PendingRowObservation.Missing, 0, Seal, AuditChainStartupAction.ResumeActivation, AuditChainRecoveryCause.None },
        { "already in recovery", "RecoveryRequired", C10, null, PendingRowObservation.Missing, 10, "h10", AuditChainStartupAction.RecoveryRequired, AuditChainRecoveryCause.AlreadyInRecovery },
        { "unknown state", "active", C10, null, PendingRowObservation.Missing, 10, "h10", AuditChainStartupAction.RecoveryRequired, AuditChainRecoveryCause.UnrecognisedState },
        { "foreign anchor", "Active", C10 with { DatabaseInstanceId = "db-2" }, null, PendingRowObservation.Missing, 10, "h10", AuditChainStartupAction.RecoveryRequired, AuditChainRecoveryCause.ForeignDatabase },
        { "ledger anchor", "Active", C10 with { Kind = AuditChainKind.TransmissionLedger }, null, PendingRowObservation.Missing, 10, "h10", AuditChainStartupAction.RecoveryRequired, AuditChainRecoveryCause.WrongChainKind },
        { "old version", "Active", C10 with { ChainVersion = 2 }, null, PendingRowObservation.Missing, 10, "h10", AuditChainStartupAction.RecoveryRequired, AuditChainRecoveryCause.UnsupportedChainVersion },
        { "resealed", "Active", C10 with { LegacySeal = "other" }, null, PendingRowObservation.Missing, 10, "h10", AuditChainStartupAction.RecoveryRequired, AuditChainRecoveryCause.LegacySealMismatch },
        { "no committed", "Active", null, null, PendingRowObservation.Missing, 0, Seal, AuditChainStartupAction.RecoveryRequired, AuditChainRecoveryCause.AnchorMissing },
        { "pending skips", "Active", C10, Anchor(12, "h12"), PendingRowObservation.Present, 12, "h12", AuditChainStartupAction.RecoveryRequired, AuditChainRecoveryCause.PendingNotContiguous },
        { "pending landed", "Active", C10, P11, PendingRowObservation.Present, 11, "h11", AuditChainStartupAction.PromotePending, AuditChainRecoveryCause.None },
        { "pending landed, head moved on", "Active", C10, P11, PendingRowObservation.Present, 12, "h12", AuditChainStartupAction.RecoveryRequired, AuditChainRecoveryCause.HeadMismatch },
        { "other row at pending seq", "Active", C10, P11, PendingRowObservation.ConflictingHashAtSameSeq, 11, "x", AuditChainStartupAction.RecoveryRequired, AuditChainRecoveryCause.ConflictingRowAtSeq },
        { "pending row missing", "Active", C10, P11, PendingRowObservation.Missing, 10, "h10", AuditChainStartupAction.RecoveryRequired, AuditChainRecoveryCause.IndeterminateAppend },
        { "head differs", "Active", C10, null, PendingRowObservation.Missing, 10, "x", AuditChainStartupAction.RecoveryRequired, AuditChainRecoveryCause.HeadMismatch },
        { "healthy", "Active", C10, null, PendingRowObservation.Missing, 10, "h10", AuditChainStartupAction.Healthy, AuditChainRecoveryCause.None },
    };

    /// <summary>
    /// Worked case: for "pending landed" the pending seq 11 follows committed 10, a row is present
    /// and the head is 11/h11, so the pending anchor is promoted. With the head at 12/h12 instead,
    /// the head has moved past it and recovery is required. With the row missing and the head still
    /// at 10, the append is indeterminate.
    /// </summary>
    [Theory]
    [MemberData(nameof(StartupCases))]
    public void StartupPolicy_DecidesEachBranch(string _, string? state, AuditChainAnchor? committed, AuditChainAnchor? pending,
        PendingRowObservation row, long headSeq, string headHash, AuditChainStartupAction action, AuditChainRecoveryCause cause)
    {
        // Instance and Seal are the expected values that each anchor is compared against.
        var decision = AuditChainStartupPolicy.Decide(state, committed, pending, Instance, Seal, row, headSeq, headHash);

        Assert.Equal((action, cause), (decision.Action, decision.Cause));
        // Only a usable decision names a head.
        Assert.Equal(action is AuditChainStartupAction.Healthy or AuditChainStartupAction.PromotePending, decision.Head is not null);
    }

    /// <summary>
    /// Columns: label, activation state, committed and pending anchors, head seq and hash, expected
    /// refusal. In "pending open" a pending seq-11 anchor follows committed 10 and the head has
    /// already reached 11/h11, yet the append is still refused as PendingUnresolved. In "head
    /// differs" committed is 10 but the head is at 9.
    /// </summary>
    public static TheoryData<string, AuditChainActivationState, AuditChainAnchor?, AuditChainAnchor?, long, string, AuditChainAppendRefusal> GuardCases => new()
    {
        { "not active", AuditChainActivationState.Legacy, C10, null, 10, "h10", AuditChainAppendRefusal.NotActive },
        { "foreign pending", AuditChainActivationState.Active, C10, P11 with { DatabaseInstanceId = "" }, 10, "h10", AuditChainAppendRefusal.ForeignDatabase },
        { "ledger anchor", AuditChainActivationState.Active, C10 with { Kind = AuditChainKind.TransmissionLedger }, null, 10, "h10", AuditChainAppendRefusal.WrongChainKind },
        { "old version", AuditChainActivationState.Active, C10 with { ChainVersion = 0 }, null, 10, "h10", AuditChainAppendRefusal.UnsupportedChainVersion },
        { "no committed", AuditChainActivationState.Active, null, null, 0, Seal, AuditChainAppendRefusal.NoCommittedAnchor },
        { "resealed", AuditChainActivationState.Active, C10 with { LegacySeal = "other" }, null, 10, "h10", AuditChainAppendRefusal.LegacySealMismatch },
        { "pending skips", AuditChainActivationState.Active, C10, Anchor(12, "h12"), 10, "h10", AuditChainAppendRefusal.PendingNotContiguous },
        { "pending resealed", AuditChainActivationState.Active, C10, P11 with { LegacySeal = "other" }, 10, "h10", AuditChainAppendRefusal.PendingSealMismatch },
        { "pending open", AuditChainActivationState.Active, C10, P11, 11, "h11", AuditChainAppendRefusal.PendingUnresolved },
        { "head differs", AuditChainActivationState.Active, C10, null, 9, "h9", AuditChainAppendRefusal.HeadMismatch },
        { "appendable", AuditChainActivationState.Active, C10, null, 10, "h10", AuditChainAppendRefusal.None },
    };

    [Theory]
    [MemberData(nameof(GuardCases))]
    public void AppendGuard_RefusesEachUnsoundState(string _, AuditChainActivationState state, AuditChainAnchor? committed,
        AuditChainAnchor? pending, long headSeq, string headHash, AuditChainAppendRefusal expected)
    {
        // Check takes committed, pending, instance, state, seal, head seq and head hash in that
        // order; its refusal is compared directly.
        Assert.Equal(expected, AuditChainAppendGuard.Check(committed, pending, Instance, state, Seal, headSeq, headHash));
    }

    /// <summary>
    /// Columns: state, seal stored in the anchor, recomputed seal, decision. Activation completes
    /// only from ActivationPending with matching seals, while a Legacy state stays legacy and a
    /// RecoveryRequired state stays in recovery whatever the seals.
    /// </summary>
    [Theory]
    [InlineData(AuditChainActivationState.Legacy, "", "g", AuditChainActivationDecision.StayLegacy)]
    [InlineData(AuditChainActivationState.Active, "g", "g", AuditChainActivationDecision.AlreadyActive)]
    [InlineData(AuditChainActivationState.ActivationPending, "g", "g", AuditChainActivationDecision.CompleteActivation)]
    [InlineData(AuditChainActivationState.ActivationPending, "", "", AuditChainActivationDecision.RecoveryRequired)]
    [InlineData(AuditChainActivationState.ActivationPending, "g", "h", AuditChainActivationDecision.RecoveryRequired)]
    [InlineData(AuditChainActivationState.RecoveryRequired, "g", "g", AuditChainActivationDecision.RecoveryRequired)]
    public void DecideActivation_CompletesOnlyAPendingActivationWithItsOwnSeal(
        AuditChainActivationState state, string sealInAnchor, string recomputed, AuditChainActivationDecision expected)
    {
        Assert.Equal(expected, AuditChainRecovery.DecideActivation(state, sealInAnchor, recomputed));
    }

    /// <summary>
    /// Columns: activated flag, state, integrity outcome, expected verdict. RecoveryRequired yields
    /// InRecovery even when not activated, and ActivationPending reports NotChecked even with a
    /// Verified outcome.
    /// </summary>
    [Theory]
    [InlineData(false, AuditChainActivationState.RecoveryRequired, AuditIntegrityOutcome.Verified, AuditChainVerdictCase.InRecovery)]
    [InlineData(true, AuditChainActivationState.RecoveryRequired, AuditIntegrityOutcome.Verified, AuditChainVerdictCase.InRecovery)]
    [InlineData(true, AuditChainActivationState.ActivationPending, AuditIntegrityOutcome.Verified, AuditChainVerdictCase.NotChecked)]
    [InlineData(true, AuditChainActivationState.Active, AuditIntegrityOutcome.VerifiedWithIncident, AuditChainVerdictCase.Incident)]
    [InlineData(true, AuditChainActivationState.Active, AuditIntegrityOutcome.Failed, AuditChainVerdictCase.Broken)]
    [InlineData(true, AuditChainActivationState.Active, AuditIntegrityOutcome.NotChecked, AuditChainVerdictCase.NotChecked)]
    [InlineData(true, AuditChainActivationState.Active, AuditIntegrityOutcome.Verified, AuditChainVerdictCase.Verified)]
    public void VerdictPresentation_ReassuresOnlyOnAVerifiedActiveChain(
        bool activated, AuditChainActivationState state, AuditIntegrityOutcome outcome, AuditChainVerdictCase expected)
    {
        var verdict = AuditChainVerdictPresentation.Describe(activated, state, outcome);

        Assert.Equal(expected, verdict);
        // IsReassuring must be true only for Verified, checked against each case's verdict.
        Assert.Equal(expected == AuditChainVerdictCase.Verified, AuditChainVerdictPresentation.IsReassuring(verdict));
    }
}
