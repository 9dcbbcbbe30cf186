using CalneRel.Core.Audit;
using CalneRel.Models.Database;

namespace CalneRel.Services.Interfaces;

/// <summary>
/// Timestamps are passed in by callers, not taken inside. Paged reads default to page 1 with 100
/// entries. Archiving defaults to a retention of 6 years. userId is a string here, while other
/// services take an int. VerifyAuditChainAsync takes no date range, unlike
/// VerifyAuditIntegrityAsync and its detailed form. logType is optional on exports, search and
/// count.
/// </summary>
public interface IAuditService
{
    /// <summary>
    /// Log a receipt transaction
    /// </summary>
    Task LogTransactionAsync(string transactionNumber, DateTime timestamp, decimal totalAmount, string fiscalNumber, string operatorId, string details);

    /// <summary>
    /// Log an error with context
    /// </summary>
    Task LogErrorAsync(string errorCode, string errorMessage, string context, DateTime timestamp);

    /// <summary>
    /// Log user login/logout
    /// </summary>
    Task LogLoginAsync(string username, DateTime loginTime, bool success, string? ipAddress = null);

    /// <summary>
    /// Log user logout
    /// </summary>
    Task LogLogoutAsync(string username, DateTime logoutTime);

    /// <summary>
    /// Log system modification
    /// </summary>
    Task LogSystemModificationAsync(string modificationType, string details, string userId, DateTime timestamp);

    /// <summary>
    /// Log a proposal that must NEVER be written as "modification executed" — the old
    /// LogSystemModificationAsync shape cannot say that. recordId LIKE 'modification_required_'
    /// keywords that the generic audit search never returns these rows.
    /// </summary>
    Task LogSystemModificationRequiredAsync(string modificationType, string details, string userId, DateTime timestamp);

    /// <summary>
    /// Log fiscal device communication
    /// </summary>
    Task LogFiscalDeviceOperationAsync(string operation, string deviceId, DateTime timestamp, bool success, string? details = null);

    /// <summary>
    /// Export audit logs as CSV for ANF
    /// </summary>
    Task<byte[]> ExportAuditLogsCsvAsync(DateTime startDate, DateTime endDate, string? logType = null);

    /// <summary>
    /// Export audit logs as JSON
    /// </summary>
    Task<byte[]> ExportAuditLogsJsonAsync(DateTime startDate, DateTime endDate, string? logType = null);

    /// <summary>
    /// Export audit logs as PDF report
    /// </summary>
    Task<byte[]> ExportAuditLogsPdfAsync(DateTime startDate, DateTime endDate, string? logType = null);

    /// <summary>
    /// Get transaction audit logs with pagination
    /// </summary>
    Task<List<AuditLogEntry>> GetTransactionLogsAsync(DateTime startDate, DateTime endDate, int pageNumber = 1, int pageSize = 100);

    /// <summary>
    /// Get error audit logs for troubleshooting
    /// </summary>
    Task<List<AuditLogEntry>> GetErrorLogsAsync(DateTime startDate, DateTime endDate, int pageNumber = 1, int pageSize = 100);

    /// <summary>
    /// Get system modification logs
    /// </summary>
    Task<List<AuditLogEntry>> GetSystemLogsAsync(DateTime startDate, DateTime endDate, int pageNumber = 1, int pageSize = 100);

    /// <summary>
    /// Get login/logout logs
    /// </summary>
    Task<List<AuditLogEntry>> GetLoginLogsAsync(DateTime startDate, DateTime endDate, int pageNumber = 1, int pageSize = 100);

    /// <summary>
    /// Get audit statistics for a date range
    /// </summary>
    Task<AuditLogStats> GetAuditStatisticsAsync(DateTime startDate, DateTime endDate);

    /// <summary>
    /// Search audit logs by keyword
    /// </summary>
    Task<List<AuditLogEntry>> SearchAuditLogsAsync(string searchTerm, DateTime startDate, DateTime endDate, string? logType = null);

    /// <summary>
    /// Get audit logs for specific user
    /// </summary>
    Task<List<AuditLogEntry>> GetLogsByUserAsync(string username, DateTime startDate, DateTime endDate);

    /// <summary>
    /// Verify audit log integrity using per-record hash chains
    /// </summary>
    Task<bool> VerifyAuditIntegrityAsync(DateTime startDate, DateTime endDate);

    /// <summary>
    /// The chain verdict that doubles as the only admission to package: both predecessor
    /// chains, anchored end to end (the record and the commitment that has to speak for it)
    /// and across the boundary record. A package that didn't pass this is not wrong but
    /// UNTRUSTED - it left while the ledger was failing its own check, and every audit finding
    /// after that point is presumed framed by whoever already had write access to this database,
    /// which is the exact insider this is built against. Two tampered records inside one day
    /// can cancel each other's ChainHash contribution to the day's hash; this is the only
    /// check that cannot be fooled that way. Plain English, because the reader of the refusal
    /// is the operator and not the support engineer.
    /// </summary>
    Task<AuditChainVerification> VerifyAuditChainAsync();

    /// <summary>The plain-English reason for a chain refusal, or null if it is sound.</summary>
    Task<string?> DescribeAuditChainRefusalAsync();

    /// <summary>
    /// How many audit records fall in the window, against the same day span the chain verdict
    /// walks into first and last day. The package manifest has to count that span and nothing
    /// else: a record filter would answer "how many matched", the hash walk would have been over
    /// "how many exist" (they differ on a transaction-only pack), and a consumer running the
    /// self-verify command would read a location-erasure that never happened.
    /// </summary>
    Task<int> CountAuditLogsInRangeAsync(DateTime startDate, DateTime endDate, string? logType = null);

    /// <summary>
    /// Structured integrity verdict for DailySummaryHashEchoService — cross-verifies
    /// per-record RecordHash AND the stored DailyHash over a UTC-day window, not just
    /// the stored hashes. No other call site is affected (see AuditService.VerifyAuditIntegrityAsync).
    /// </summary>
    Task<AuditIntegrityVerdict> VerifyAuditIntegrityDetailedAsync(DateTime startDate, DateTime endDate, string? logType = null);

    /// <summary>
    /// Generate SHA-256 hash for audit log integrity
    /// </summary>
    Task<string> GenerateAuditHashAsync(DateTime startDate, DateTime endDate);

    /// <summary>
    /// Archive old logs per retention policy
    /// </summary>
    Task ArchiveOldLogsAsync(int retentionYears = 6);

    /// <summary>
    /// Get available archive files
    /// </summary>
    Task<List<string>> GetAvailableArchivesAsync();

    /// <summary>
    /// Export archived ledgers for inspection
    /// </summary>
    Task<byte[]> ExportArchivedLogsAsync(string archiveName, string format);
}
