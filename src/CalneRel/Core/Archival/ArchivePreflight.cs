/*
 * Decides whether a fiscal year may be archived, and later whether an archived year may be purged,
 * using counts and flags the caller has already gathered. Each Evaluate runs every rule on its own
 * and collects each failing rule as an enum value, so one result lists all reasons at once rather
 * than only the first. Allowed is true exactly when that list is empty. The archive check asks
 * FiscalYearArchivePolicy whether the year is old enough at the given time, while the purge gate
 * takes that answer as a ready-made flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneRel.Core.Archival
{
    /// <summary>Why archiving a given fiscal year is currently refused.</summary>
    public enum ArchiveBlocker
    {
        /// <summary>
        /// Evaluate appends blockers in this declaration order, so Blockers and Summary list them
        /// in the same order.
        /// </summary>
        YearNotEligible,        // still hot
        NotSentCoupons,
        SentUnconfirmedCoupons,
        PendingCorrections,
        UnverifiedLedgerChain,
        MissingArchivePath,
        MissingArchiveKey,
        ArchiveAlreadyExists,
        ConnectorBacklog,
    }

    /// <summary>
    /// Inputs are counted/snapshotted by the caller; this layer only makes the
    /// decision, which keeps the refusal logic unit-testable.
    /// </summary>
    public sealed class ArchivePreflightInput
    {
        public int TargetFiscalYear { get; init; }

        public long CandidateTransactions { get; init; }
        public long CandidateItems { get; init; }
        public long CandidateAuditLogs { get; init; }
        public long CandidateLedgerRows { get; init; }

        /// <summary>
        /// Each count blocks only when it is greater than zero; zero or a negative value passes.
        /// </summary>
        public long NotSentCount { get; init; }
        public long SentUnconfirmedCount { get; init; }
        public long PendingCorrectionCount { get; init; }
        /// <summary>
        /// RejectedCount is copied into the result but blocks nothing.
        /// </summary>
        public long RejectedCount { get; init; }

        public bool LedgerChainVerified { get; init; }
        public bool HasArchivePath { get; init; }
        public bool HasArchiveKey { get; init; }
        public bool ArchiveAlreadyExists { get; init; }
        public long ConnectorBacklogCount { get; init; }
    }

    public sealed class ArchivePreflightResult
    {
        public int TargetFiscalYear { get; init; }
        public bool Allowed { get; init; }
        /// <summary>
        /// Defaults to an empty array, so a result built without Blockers can still be enumerated
        /// without a null check.
        /// </summary>
        public IReadOnlyList<ArchiveBlocker> Blockers { get; init; } = Array.Empty<ArchiveBlocker>();
        public long CandidateTransactions { get; init; }
        public long CandidateItems { get; init; }
        public long CandidateAuditLogs { get; init; }
        public long CandidateLedgerRows { get; init; }
        public long RejectedCount { get; init; }

        /// <summary>
        /// This is separate from Allowed: with all four candidate counts at 0 and no blockers,
        /// Allowed is true but HasCandidates is false.
        /// </summary>
        public bool HasCandidates =>
            CandidateTransactions > 0 || CandidateItems > 0 || CandidateAuditLogs > 0 || CandidateLedgerRows > 0;

        /// <summary>
        /// The blocked form joins the enum names, for example "Blocked: fiscal year 2021 —
        /// NotSentCoupons, MissingArchiveKey."; the allowed form leaves out RejectedCount.
        /// </summary>
        public string Summary => Allowed
            ? $"Allowed: fiscal year {TargetFiscalYear} — {CandidateTransactions} transactions, {CandidateItems} items, {CandidateAuditLogs} audit logs, {CandidateLedgerRows} ledger rows."
            : $"Blocked: fiscal year {TargetFiscalYear} — {string.Join(", ", Blockers)}.";
    }

    /// <summary>
    /// Pure decision helper: evaluates the refusal rules against a snapshot of
    /// current evidence. Callers must refuse archival when
    /// <see cref="ArchivePreflightResult.Allowed"/> is false.
    /// </summary>
    public static class ArchivePreflight
    {
        /// <summary>
        /// asOf is used only for the policy's eligibility test. With the calendar policy of two hot
        /// years and asOf in 2024, the oldest archivable year is 2022, so 2023 gets
        /// YearNotEligible.
        /// </summary>
        public static ArchivePreflightResult Evaluate(
            ArchivePreflightInput input,
            DateTime asOf,
            FiscalYearArchivePolicy policy)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (policy == null) throw new ArgumentNullException(nameof(policy));

            var blockers = new List<ArchiveBlocker>();

            if (!policy.IsArchiveEligible(input.TargetFiscalYear, asOf))
                blockers.Add(ArchiveBlocker.YearNotEligible);
            if (input.NotSentCount > 0)
                blockers.Add(ArchiveBlocker.NotSentCoupons);
            if (input.SentUnconfirmedCount > 0)
                blockers.Add(ArchiveBlocker.SentUnconfirmedCoupons);
            if (input.PendingCorrectionCount > 0)
                blockers.Add(ArchiveBlocker.PendingCorrections);
            if (!input.LedgerChainVerified)
                blockers.Add(ArchiveBlocker.UnverifiedLedgerChain);
            if (!input.HasArchivePath)
                blockers.Add(ArchiveBlocker.MissingArchivePath);
            if (!input.HasArchiveKey)
                blockers.Add(ArchiveBlocker.MissingArchiveKey);
            if (input.ArchiveAlreadyExists)
                blockers.Add(ArchiveBlocker.ArchiveAlreadyExists);
            if (input.ConnectorBacklogCount > 0)
                blockers.Add(ArchiveBlocker.ConnectorBacklog);

            // Allowed depends only on the blocker count; candidate and rejected counts are copied
            // through unchanged and do not affect the decision.
            return new ArchivePreflightResult
            {
                TargetFiscalYear = input.TargetFiscalYear,
                Allowed = blockers.Count == 0,
                Blockers = blockers,
                CandidateTransactions = input.CandidateTransactions,
                CandidateItems = input.CandidateItems,
                CandidateAuditLogs = input.CandidateAuditLogs,
                CandidateLedgerRows = input.CandidateLedgerRows,
                RejectedCount = input.RejectedCount,
            };
        }
    }

    /// <summary>Why moving a fiscal year from Archived to Purged is currently refused.</summary>
    public enum PurgeBlocker
    {
        NotSealed,
        VerifyFailed,
        YearNotEligible,
        NotSentCoupons,
        SentUnconfirmedCoupons,
        PendingCorrections,
        UnverifiedLedgerChain,
    }

    /// <summary>
    /// Inputs for the <c>Archived</c> → <c>Purged</c> gate. Like
    /// <see cref="ArchivePreflightInput"/> this is a snapshot supplied by the
    /// caller — the pure layer only decides.
    /// </summary>
    public sealed class ArchivePurgeInput
    {
        /// <summary>
        /// Every flag defaults to false, so an input left empty collects NotSealed, VerifyFailed,
        /// YearNotEligible and UnverifiedLedgerChain.
        /// </summary>
        public bool IsSealed { get; init; }
        public bool VerifyOk { get; init; }
        public bool YearEligible { get; init; }
        public long NotSentCount { get; init; }
        public long SentUnconfirmedCount { get; init; }
        public long PendingCorrectionCount { get; init; }
        public bool LedgerChainVerified { get; init; }
    }

    public sealed class ArchivePurgeDecisionResult
    {
        public bool Allowed { get; init; }
        public IReadOnlyList<PurgeBlocker> Blockers { get; init; } = Array.Empty<PurgeBlocker>();
    }

    public static class ArchivePurgeDecision
    {
        /// <summary>
        /// Unlike the archive preflight, this gate does not check archive path, key, existing
        /// archive or connector backlog, and it takes no date or policy, because eligibility
        /// arrives already computed in YearEligible.
        /// </summary>
        public static ArchivePurgeDecisionResult Evaluate(ArchivePurgeInput input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));

            var blockers = new List<PurgeBlocker>();
            if (!input.IsSealed) blockers.Add(PurgeBlocker.NotSealed);
            if (!input.VerifyOk) blockers.Add(PurgeBlocker.VerifyFailed);
            if (!input.YearEligible) blockers.Add(PurgeBlocker.YearNotEligible);
            if (input.NotSentCount > 0) blockers.Add(PurgeBlocker.NotSentCoupons);
            if (input.SentUnconfirmedCount > 0) blockers.Add(PurgeBlocker.SentUnconfirmedCoupons);
            if (input.PendingCorrectionCount > 0) blockers.Add(PurgeBlocker.PendingCorrections);
            if (!input.LedgerChainVerified) blockers.Add(PurgeBlocker.UnverifiedLedgerChain);

            return new ArchivePurgeDecisionResult { Allowed = blockers.Count == 0, Blockers = blockers };
        }
    }
}
