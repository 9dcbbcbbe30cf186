using CalneRel.Models.Database;

namespace CalneRel.Services.Interfaces
{
    /// <summary>
    /// Hash-chained transmission audit trail: every fiscal call and every
    /// manual state action is recorded as a ledger row.
    /// </summary>
    public interface IFiscalTransmissionLedger
    {
        /// <summary>
        /// Pre-write a `sent` row so the attempt is recorded even when the
        /// agent call throws.
        /// </summary>
        Task<FiscalTransmissionLog> RecordSentAsync(FiscalTransmissionContext ctx);

        /// <summary>Append the outcome row.</summary>
        Task<FiscalTransmissionLog> RecordOutcomeAsync(
            FiscalTransmissionContext ctx, string phase,
            int? httpStatus, string? responseBody, string? atkTransactionId,
            string? exceptionType, string? exceptionMessage, string verdict);

        /// <summary>
        /// Standalone manual-action row (device sync, manual settlement, etc.).
        /// </summary>
        Task<FiscalTransmissionLog> RecordManualEventAsync(
            FiscalTransmissionContext ctx, string phase, string verdict);

        /// <summary>
        /// Ledger rows recorded for one transaction number; a single attempt can add both a
        /// pre-written sent row and a later outcome row.
        /// </summary>
        Task<List<FiscalTransmissionLog>> GetForTransactionAsync(string transactionNumber);

        /// <summary>
        /// Most recent rows, capped at <paramref name="max"/>.
        /// </summary>
        Task<List<FiscalTransmissionLog>> GetRecentAsync(int max = 500);
        /// <summary>
        /// Ledger rows recorded under the given nuikf value.
        /// </summary>
        Task<List<FiscalTransmissionLog>> GetForNuikfAsync(string nuikf);

        /// <summary>
        /// Walk the rows and verify the hash chain.
        /// Returns (Intact, BrokenAtSeq, RowsChecked).
        /// </summary>
        Task<(bool Intact, long BrokenAtSeq, int RowsChecked)> VerifyChainAsync();

        /// <summary>Export rows in time range as JSON bytes.</summary>
        Task<byte[]> ExportJsonAsync(DateTime fromUtc, DateTime toUtc);

        /// <summary>Export rows in time range as CSV bytes.</summary>
        Task<byte[]> ExportCsvAsync(DateTime fromUtc, DateTime toUtc);

        /// <summary>Export rows in time range as PDF export bytes.</summary>
        Task<byte[]> ExportPdfAsync(DateTime fromUtc, DateTime toUtc);

        /// <summary>
        /// Retention: archive rows older than the given number of years.
        /// </summary>
        Task<CalneRel.Models.Database.FiscalLedgerArchive> ArchiveOlderThanAsync(int retentionYears = 6);

        /// <summary>
        /// Lists the FiscalLedgerArchive records that ArchiveOlderThanAsync returns when it
        /// archives rows past the retention period.
        /// </summary>
        Task<List<CalneRel.Models.Database.FiscalLedgerArchive>> GetArchivesAsync();
    }
}
