/*
 * Declares six sqlite-net row classes for audit data: fiscal audit log entries, auditor access
 * sessions, per-transaction audit trail rows, login sessions, error logs and audit users. Each
 * class maps to the table named in its Table attribute and gets an Id that SQLite assigns on
 * insert. Columns marked Indexed can be looked up by time, user or transaction number without a
 * full scan. The classes hold no references to each other; values such as SystemAccessLogId or
 * TransactionNumber are plain columns that callers must keep consistent. AuditorAccessSession
 * defaults its strings to empty, while the other classes leave theirs nullable.
 */
using SQLite;

namespace CalneRel.Models.Database
{
    /// <summary>
    /// One wide record type shared by transaction, error, changelog and device events. All
    /// properties except Id, Timestamp and IsArchived are nullable, so a row can leave null any
    /// group of fields it does not use.
    /// </summary>
    [Table("FiscalAuditLogs")]
    public class FiscalAuditLog
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public string? LogType { get; set; } // TRANSACTION, SYSTEM, ERROR, MODIFICATION

        /// <summary>
        /// Non-nullable and indexed. If a caller never sets it, DateTime.MinValue is stored, and
        /// that row sorts before every real entry.
        /// </summary>
        [Indexed]
        public DateTime Timestamp { get; set; }

        public string? Details { get; set; }

        [Indexed]
        public string? UserId { get; set; }

        public string? Username { get; set; }

        [Indexed]
        public string? TransactionNumber { get; set; }

        /// <summary>
        /// Nullable, so an event with no money involved stores null rather than a zero amount.
        /// </summary>
        public decimal? Amount { get; set; }

        public string? FiscalNumber { get; set; }

        public string? OperatorId { get; set; }

        public string? ErrorCode { get; set; }

        public string? ErrorMessage { get; set; }

        public string? ErrorContext { get; set; }

        public string? IpAddress { get; set; }

        /// <summary>
        /// A bool? has three states: true, false, or null when no result was recorded.
        /// </summary>
        public bool? Success { get; set; }

        public string? SessionId { get; set; }

        // Changelog specific fields
        public string? ModificationType { get; set; } // INSERT, UPDATE, DELETE

        public string? AffectedTable { get; set; }

        public string? RecordId { get; set; }

        public string? OldValues { get; set; }

        public string? NewValues { get; set; }

        // Device tracking fields  
        public string? DeviceId { get; set; }

        public string? DeviceOperation { get; set; } // CONNECT, DISCONNECT, CONFIGURE, TEST

        public string? HashValue { get; set; }

        public int? HashVersion { get; set; }

        /// <summary>
        /// Only Id is assigned by SQLite. Seq holds whatever the writer sets, and it stays null,
        /// like the other hash and chain columns around it, when a row is written without them.
        /// </summary>
        public long? Seq { get; set; }

        public string? PrevHash { get; set; }

        public int? ChainVersion { get; set; }

        /// <summary>
        /// Starts false for a new instance; ArchivedDate below stays null until it is set.
        /// </summary>
        public bool IsArchived { get; set; }
        
        public DateTime? ArchivedDate { get; set; }

        public string? AdditionalData { get; set; } // JSON for flexible additional info
    }

    /// <summary>
    /// Its strings default to empty instead of null. EndedAt and EndReason are nullable, so a row
    /// can exist with no end recorded.
    /// </summary>
    [Table("AuditorAccessSessions")]
    public class AuditorAccessSession
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public string AuditorName { get; set; } = "";

        public string EmployeeId { get; set; } = "";

        public string Institution { get; set; } = "";

        public string ControlNumber { get; set; } = "";

        public string Purpose { get; set; } = "";

        [Indexed]
        public DateTime StartedAt { get; set; }

        public DateTime? EndedAt { get; set; }

        public string? EndReason { get; set; }

        /// <summary>
        /// A plain nullable int. sqlite-net declares no foreign key here, so the schema does not
        /// check that it matches a SystemAccessLogs row.
        /// </summary>
        public int? SystemAccessLogId { get; set; }

        public string? DeviceFingerprint { get; set; }
    }

    /// <summary>
    /// TransactionId, TransactionNumber and TransactionDateTime are indexed but not unique, so the
    /// schema allows several trail rows for one transaction.
    /// </summary>
    [Table("TransactionAuditTrail")]
    public class TransactionAuditTrail
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        
        [Indexed]
        public int TransactionId { get; set; }
        
        [Indexed]
        public string? TransactionNumber { get; set; }
        
        [Indexed]
        public DateTime TransactionDateTime { get; set; }
        
        /// <summary>
        /// Non-nullable, so a row written without a receipt number stores 0 rather than null.
        /// </summary>
        public int FiscalReceiptNumber { get; set; }
        
        public decimal TotalAmount { get; set; }
        
        public decimal TaxAmount { get; set; }
        
        public string? OperatorId { get; set; }
        
        public string? OperatorName { get; set; }
        
        public string? PaymentMethod { get; set; }
        
        public string? CustomerInfo { get; set; } // JSON for customer/citizen data
        
        public string? FiscalDeviceId { get; set; }
        
        public string? FiscalDeviceSerial { get; set; }
        
        /// <summary>
        /// Also non-nullable: if it is left unset, DateTime.MinValue is stored.
        /// </summary>
        public DateTime FiscalizationDateTime { get; set; }
        
        public string? FiscalSignature { get; set; }
        
        public string? QRCode { get; set; }
        
        public string? Status { get; set; } // SENT, CONFIRMED, FAILED, CANCELLED
        
        public string? VerificationCode { get; set; }
        
        /// <summary>
        /// Starts false; the row reads as unverified until a writer sets it.
        /// </summary>
        public bool IsVerified { get; set; }
        
        public DateTime CreatedDate { get; set; }
    }

    /// <summary>
    /// LoginSuccess starts false and LogoutTime, SessionDuration and FailureReason start null, so a
    /// failed or still-open login needs no extra values.
    /// </summary>
    [Table("SystemAccessLogs")]
    public class SystemAccessLog
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        
        [Indexed]
        public string? Username { get; set; }
        
        public string? FullName { get; set; }
        
        public string? Role { get; set; }
        
        [Indexed]
        public DateTime LoginTime { get; set; }
        
        public DateTime? LogoutTime { get; set; }
        
        public string? IpAddress { get; set; }
        
        public string? DeviceInfo { get; set; }
        
        public string? SessionId { get; set; }
        
        public bool LoginSuccess { get; set; }
        
        public string? FailureReason { get; set; }
        
        public TimeSpan? SessionDuration { get; set; }
        
        public string? ActionsPerformed { get; set; } // JSON array of actions
        
        /// <summary>
        /// The true initializer applies only to instances built with new. When sqlite-net reads a
        /// row, it overwrites the property with the stored column value.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// IsResolved starts false and ResolvedDate null, so a new error row reads as open.
    /// </summary>
    [Table("SystemErrorLogs")]
    public class SystemErrorLog
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        
        [Indexed]
        public DateTime Timestamp { get; set; }
        
        public string? ErrorCode { get; set; }
        
        public string? ErrorMessage { get; set; }
        
        public string? ErrorType { get; set; } // PRINT, FISCAL, DATABASE, NETWORK, UI
        
        public string? Context { get; set; } // Where the error occurred
        
        public string? StackTrace { get; set; }
        
        public string? UserId { get; set; }
        
        public string? Username { get; set; }
        
        public string? Severity { get; set; } // LOW, MEDIUM, HIGH, CRITICAL
        
        public bool IsResolved { get; set; }
        
        public DateTime? ResolvedDate { get; set; }
        
        public string? ResolutionNotes { get; set; }
        
        public string? AdditionalData { get; set; } // JSON for additional context
    }

    /// <summary>
    /// Username carries a unique index, so inserting a second user with the same name fails with a
    /// constraint error. SQLite still allows several rows whose Username is null.
    /// </summary>
    [Table("AuditUsers")]
    public class AuditUser
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        
        [Unique]
        public string? Username { get; set; }
        
        public string? FullName { get; set; }
        
        public string? Email { get; set; }
        
        public string? Role { get; set; } // ADMIN, SUPERVISOR, VIEWER, EXPORTER
        
        public string? Permissions { get; set; } // JSON for detailed permissions
        
        /// <summary>
        /// CanExportLogs and the three CanView flags all start false, so a new AuditUser has none
        /// of them set until a writer turns them on.
        /// </summary>
        public bool CanExportLogs { get; set; }
        
        public bool CanViewSystemLogs { get; set; }
        
        public bool CanViewTransactionLogs { get; set; }
        
        public bool CanViewErrorLogs { get; set; }
        
        public DateTime CreatedDate { get; set; }
        
        public DateTime? LastAccessDate { get; set; }
        
        public DateTime? AccessStartDate { get; set; } // For temporary access
        
        public DateTime? AccessEndDate { get; set; } // For temporary access
        
        public string? AuthorizedBy { get; set; } // Which admin granted access
        
        public string? Notes { get; set; }
        
        /// <summary>
        /// Starts true for new instances; a value read from the table replaces it.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }
}
