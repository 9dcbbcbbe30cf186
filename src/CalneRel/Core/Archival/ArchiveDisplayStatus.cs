/*
 * Turns archive preflight results and purge decisions into resource keys and a create-button flag
 * for the user interface. Each blocker enum value maps to one key, and unknown values fall back to
 * "ArchiveBlockerUnknown". Several purge blockers reuse the same keys as the matching archive
 * blockers, so both lists show the same text for the same condition.
 */
namespace CalneRel.Core.Archival;

public static class ArchiveDisplayStatus
{
    /// <summary>
    /// Maps one archive blocker to its resource key; any value not listed here gets
    /// "ArchiveBlockerUnknown".
    /// </summary>
    public static string BlockerResourceKey(ArchiveBlocker blocker) => blocker switch {
        ArchiveBlocker.YearNotEligible => "ArchiveBlockerYearNotEligible",
        ArchiveBlocker.NotSentCoupons => "ArchiveBlockerNotSent",
        ArchiveBlocker.SentUnconfirmedCoupons => "ArchiveBlockerSentUnconfirmed",
        ArchiveBlocker.PendingCorrections => "ArchiveBlockerPendingCorrections",
        ArchiveBlocker.UnverifiedLedgerChain => "ArchiveBlockerUnverifiedChain",
        ArchiveBlocker.MissingArchivePath => "ArchiveBlockerMissingPath",
        ArchiveBlocker.MissingArchiveKey => "ArchiveBlockerMissingKey",
        ArchiveBlocker.ArchiveAlreadyExists => "ArchiveBlockerAlreadyExists",
        ArchiveBlocker.ConnectorBacklog => "ArchiveBlockerConnectorBacklog",
        _ => "ArchiveBlockerUnknown",
    };

    /// <summary>
    /// Keeps the blockers' order and duplicates, producing one key per blocker.
    /// </summary>
    public static IReadOnlyList<string> BlockerResourceKeys(ArchivePreflightResult preflight) {
        if (preflight == null) throw new ArgumentNullException(nameof(preflight));
        return preflight.Blockers.Select(BlockerResourceKey).ToList();
    }

    /// <summary>
    /// Creation needs both a preflight that allows it and no operation in progress; either
    /// condition alone disables it.
    /// </summary>
    public static bool CanCreate(ArchivePreflightResult preflight, bool isBusy) {
        if (preflight == null) throw new ArgumentNullException(nameof(preflight));
        return preflight.Allowed && !isBusy;
    }

    /// <summary>
    /// NotSealed and VerifyFailed have purge-only keys, and the remaining cases reuse the archive
    /// blocker keys.
    /// </summary>
    public static string PurgeBlockerResourceKey(PurgeBlocker blocker) => blocker switch {
        PurgeBlocker.NotSealed => "ArchivePurgeBlockerNotSealed",
        PurgeBlocker.VerifyFailed => "ArchivePurgeBlockerVerifyFailed",
        PurgeBlocker.YearNotEligible => "ArchiveBlockerYearNotEligible",
        PurgeBlocker.NotSentCoupons => "ArchiveBlockerNotSent",
        PurgeBlocker.SentUnconfirmedCoupons => "ArchiveBlockerSentUnconfirmed",
        PurgeBlocker.PendingCorrections => "ArchiveBlockerPendingCorrections",
        PurgeBlocker.UnverifiedLedgerChain => "ArchiveBlockerUnverifiedChain",
        _ => "ArchiveBlockerUnknown",
    };

    /// <summary>
    /// Keeps the decision's blocker order and produces one key per blocker.
    /// </summary>
    public static IReadOnlyList<string> PurgeBlockerResourceKeys(ArchivePurgeDecisionResult decision) {
        if (decision == null) throw new ArgumentNullException(nameof(decision));
        return decision.Blockers.Select(PurgeBlockerResourceKey).ToList();
    }
}
