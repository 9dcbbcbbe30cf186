/*
 * Declares the sqlite-net rows behind the fiscal ledger. They are an audit chain state, device
 * bindings, a transmission log with PrevHash and RowHash columns, a chain state for that log, and
 * a connector operating state. The three state classes use a primary key that is not
 * auto-incremented and defaults to 1, so code that always writes Id 1 keeps exactly one row per
 * table and must update that row rather than insert a new one. ConnectorOperatingState has no
 * Table attribute, so sqlite-net names its table after the class.
 */
using SQLite;

namespace CalneRel.Models.Database
{
    [Table("AuditChainState")]
    public class AuditChainStateRow
    {
        [PrimaryKey] public int Id { get; set; } = 1;
        /// <summary>
        /// A freshly built row starts as "Legacy"; a value read from the table replaces it.
        /// </summary>
        public string State { get; set; } = "Legacy";
        public string? LegacySeal { get; set; }
        public int? LastLegacyId { get; set; }
        public string? DatabaseInstanceId { get; set; }
        /// <summary>
        /// Stored as a long, not a DateTime, and null until set.
        /// </summary>
        public long? ActivatedAtUtcTicks { get; set; }
    }

    [Table("FiscalDeviceBinding")]
    public class FiscalDeviceBinding
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// Indexed but not unique, so the schema lets several binding rows share one thumbprint.
        /// </summary>
        [Indexed]
        public string CertThumbprint { get; set; } = "";

        public string Nui { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string PosId { get; set; } = "";
        public string ApplicationId { get; set; } = "";
        public string Environment { get; set; } = "";

        public string SerialHash { get; set; } = "";
        public string UuidHash { get; set; } = "";
        public string MacHash { get; set; } = "";
        public string LocalTokenHash { get; set; } = "";

        public string IntegrityTag { get; set; } = "";

        public DateTime EstablishedAtUtc { get; set; }
        public int EstablishedByUserId { get; set; }
        /// <summary>
        /// Starts at zero on a new binding; LastRebindReason starts empty.
        /// </summary>
        public int RebindCount { get; set; }
        public string LastRebindReason { get; set; } = "";
        public DateTime ModifiedAtUtc { get; set; }
    }

    [Table("FiscalTransmissionLog")]
    public class FiscalTransmissionLog
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// Indexed but neither unique nor auto-assigned: SQLite assigns only Id, so Seq holds
        /// whatever the writer supplies.
        /// </summary>
        [Indexed]
        public long Seq { get; set; }

        [Indexed]
        public DateTime TimestampUtc { get; set; }

        [Indexed]
        public string Phase { get; set; } = "";

        public string Trigger { get; set; } = "";
        public int AttemptNumber { get; set; }

        /// <summary>
        /// Indexed without Unique, so several log rows, for example with different AttemptNumber
        /// values, can share one transaction number.
        /// </summary>
        [Indexed]
        public string TransactionNumber { get; set; } = "";

        public string Nuikf { get; set; } = "";
        public string AtkTransactionId { get; set; } = "";
        public string PayloadSha256 { get; set; } = "";
        public string RequestUrl { get; set; } = "";
        public string Environment { get; set; } = "";
        /// <summary>
        /// Nullable, so a row can record no status at all, unlike the string columns, which default
        /// to empty rather than null.
        /// </summary>
        public int? HttpStatus { get; set; }
        public string ConnectivityState { get; set; } = "";
        public string OperatorId { get; set; } = "";
        public string ResponseBody { get; set; } = "";
        public string ExceptionType { get; set; } = "";
        public string ExceptionMessage { get; set; } = "";
        public string Verdict { get; set; } = "";
        public int? HashVersion { get; set; }
        public string PrevHash { get; set; } = "";
        public string RowHash { get; set; } = "";
    }

    [Table("TransmissionLedgerChainState")]
    public class TransmissionLedgerChainStateRow
    {
        [PrimaryKey] public int Id { get; set; } = 1;
        public string State { get; set; } = "Legacy";
        /// <summary>
        /// Non-nullable and empty by default, unlike LegacySeal in AuditChainStateRow, which can be
        /// null.
        /// </summary>
        public string BaselineSeal { get; set; } = "";
        public long? ActivatedAtUtcTicks { get; set; }
    }

    public class ConnectorOperatingState
    {
        [PrimaryKey] public int Id { get; set; } = 1;
        /// <summary>
        /// A new instance starts in Mode "INTERNAL" with TransitionState "NONE".
        /// </summary>
        [NotNull] public string Mode { get; set; } = "INTERNAL";
        [NotNull] public string TransitionState { get; set; } = "NONE";
        public DateTime? EnabledAtUtc { get; set; }
        /// <summary>
        /// The user-id columns are plain ints, so an unset one reads as 0, while the matching
        /// timestamps read as null.
        /// </summary>
        public int EnabledByUserId { get; set; }
        public DateTime? DisabledAtUtc { get; set; }
        public int DisabledByUserId { get; set; }
        [NotNull] public string SourceSystem { get; set; } = "";
        [NotNull] public string SourceInstanceId { get; set; } = "";
        [NotNull] public string Transport { get; set; } = "";
        /// <summary>
        /// A C# long cannot be null anyway; NotNull only adds the constraint to the column
        /// declaration. StateVersion starts at 0.
        /// </summary>
        [NotNull] public long StateVersion { get; set; }
        [NotNull] public string ScopeNui { get; set; } = "";
        [NotNull] public string ScopeBranchId { get; set; } = "";
        [NotNull] public string ScopePosId { get; set; } = "";
        [NotNull] public string ScopeEnvironment { get; set; } = "";
        [NotNull] public string ResultCapability { get; set; } = "";
        [NotNull] public string BindingFingerprint { get; set; } = "";
        public DateTime? LastHandshakeAtUtc { get; set; }
        public DateTime? LastResultQueryAtUtc { get; set; }
        public DateTime? EmergencyEnteredAtUtc { get; set; }

        [NotNull] public string DeviceFingerprint { get; set; } = "";

        [NotNull] public string ConsentVersion { get; set; } = "";

        [NotNull] public string HandshakeSourceSystem { get; set; } = "";
        [NotNull] public string HandshakeSourceInstanceId { get; set; } = "";
        [NotNull] public string HandshakeResultCapability { get; set; } = "";
        [NotNull] public string Reason { get; set; } = "";
        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }
}
