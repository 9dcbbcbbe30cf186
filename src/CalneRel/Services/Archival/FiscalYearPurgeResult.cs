/*
 * Outcome of purging a sealed year: a purged flag, the purge decision, the verification result,
 * the archive, the number of transactions deleted, or an error.
 */
using CalneRel.Models.Database;
using CalneRel.Core.Archival;

namespace CalneRel.Services.Archival;

public sealed class FiscalYearPurgeResult
{
    public bool Purged { get; init; }
    public ArchivePurgeDecisionResult? Decision { get; init; }
    public FiscalYearArchiveVerifier.VerifyResult? Verify { get; init; }
    public FiscalYearArchive? Archive { get; init; }
    public long TransactionsDeleted { get; init; }
    public string? Error { get; init; }
}
