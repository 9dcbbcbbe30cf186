using System;

namespace CalneRel.Services.Interfaces
{
    #region Audit Log Models

    /// <summary>
    /// Audit log entry for displaying in transaction history
    /// Clean audit log entry without backward compatibility
    /// </summary>
    public class AuditLogEntry
    {
        public int Id { get; set; }
        public string? LogType { get; set; }
        public DateTime Timestamp { get; set; }
        public string? Details { get; set; }
        public string? UserId { get; set; }
        public string? Username { get; set; }
        public string? ModificationType { get; set; }
        public string? TransactionNumber { get; set; }
        /// <summary>
        /// Amount and Success are nullable so entries with no amount or outcome stay distinct from
        /// a zero amount or a failure.
        /// </summary>
        public decimal? Amount { get; set; }
        public string? FiscalNumber { get; set; }
        public string? ErrorCode { get; set; }
        public string? IpAddress { get; set; }
        public string? DeviceId { get; set; }
        public bool? Success { get; set; }
        public string? AdditionalData { get; set; }

        // UI Helpers
        public string DisplayLogType => AuditLogPresentation.Type(LogType, ModificationType);
        /// <summary>
        /// DisplayDetails passes the whole entry, so the presentation helper can draw on any field
        /// here without a signature change.
        /// </summary>
        public string DisplayDetails => AuditLogPresentation.Details(this);
    }

    /// <summary>
    /// Enhanced audit log statistics with dynamic dictionaries
    /// </summary>
    public class AuditLogStats
    {
        public int TotalTransactions { get; set; }
        public int TotalErrors { get; set; }
        public int TotalLogins { get; set; }
        public int FailedLogins { get; set; }
        public int SystemModifications { get; set; }
        /// <summary>
        /// Both dictionaries start empty rather than null, so consumers can enumerate them without
        /// a null check.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, int> ErrorsByType { get; set; } = new();
        public System.Collections.Generic.Dictionary<string, int> TransactionsByDay { get; set; } = new();
        public decimal TotalRevenue { get; set; }
    }

    /// <summary>
    /// Snapshot of fiscal coupons still pending and the time of the last issued coupon.
    /// </summary>
    public sealed record UpdateFiscalReadinessSnapshot(
        int CouponsNotSent,
        int CouponsUnconfirmed,
        DateTime? LastCouponIssuedUtc);

    #endregion
}
