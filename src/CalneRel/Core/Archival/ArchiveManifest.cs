/*
 * Describes one fiscal-year archive as a flat set of init-only properties and turns it into a
 * single canonical text, one key=value pair per line. Numbers are printed in invariant culture,
 * booleans as the literal words True and False, and null strings as empty values, so equal
 * manifests give equal text whatever the process culture is. CreatedAtUtc is written as a UTC
 * instant ending in Z, while the two range boundaries are written as local times with no offset.
 */
using System;

namespace CalneRel.Core.Archival
{
    /// <summary>
    /// Archive manifest schema version 1. Every field is an explicit property
    /// serialised in a fixed order by <see cref="ToCanonicalString"/>, so
    /// serializer whims (JSON property ordering, etc.) cannot break verification.
    /// </summary>
    public sealed class ArchiveManifest
    {
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Defaults to CurrentSchemaVersion when an initializer leaves it out, but the canonical
        /// string prints whatever value was actually set, not the constant.
        /// </summary>
        public int SchemaVersion { get; init; } = CurrentSchemaVersion;
        public string AppVersion { get; init; } = "";
        public long BusinessNui { get; init; }
        public long PosId { get; init; }
        public long BranchId { get; init; }
        public int FiscalYear { get; init; }

        public DateTime CreatedAtUtc { get; init; }

        public long TransactionCount { get; init; }
        public long TransactionItemCount { get; init; }
        public long FiscalAuditLogCount { get; init; }
        public long TransactionAuditTrailCount { get; init; }
        public long SystemAccessLogCount { get; init; }
        public long SystemErrorLogCount { get; init; }

        public long LedgerRowCount { get; init; }
        /// <summary>
        /// Both range bounds go through Local when serialised, so the text carries no offset
        /// whatever Kind these values hold.
        /// </summary>
        public DateTime RangeStartInclusive { get; init; }
        public DateTime RangeEndExclusive { get; init; }
        public bool IsEncrypted { get; init; }

        public long FileSize { get; init; }
        public string FileSha256 { get; init; } = "";

        public long LedgerFromSeq { get; init; }
        public long LedgerToSeq { get; init; }
        public string LedgerFirstPrevHash { get; init; } = "";
        public string LedgerLastRowHash { get; init; } = "";
        public string AuditBlockHash { get; init; } = "";
        public bool ChainVerifiedAtArchive { get; init; }

        /// <summary>
        /// Canonical newline-separated key=value serialisation. Never change the
        /// field order or the encoding without bumping <see cref="CurrentSchemaVersion"/>.
        /// </summary>
        public string ToCanonicalString()
        {
            // The list order is what defines the canonical text, and it differs from the
            // declaration order above: AppVersion comes after FiscalYear, and IsEncrypted sits
            // near the end. Reordering this list changes the output for the same manifest.
            var lines = new System.Collections.Generic.List<string>
            {
                Kv("SchemaVersion", SchemaVersion),
                Kv("BusinessNui", BusinessNui),
                Kv("PosId", PosId),
                Kv("BranchId", BranchId),
                Kv("FiscalYear", FiscalYear),
                Kv("AppVersion", AppVersion ?? ""),
                Kv("CreatedAtUtc", Utc(CreatedAtUtc)),
                Kv("RangeStartInclusive", Local(RangeStartInclusive)),
                Kv("RangeEndExclusive", Local(RangeEndExclusive)),
                Kv("TransactionCount", TransactionCount),
                Kv("TransactionItemCount", TransactionItemCount),
                Kv("FiscalAuditLogCount", FiscalAuditLogCount),
                Kv("TransactionAuditTrailCount", TransactionAuditTrailCount),
                Kv("SystemAccessLogCount", SystemAccessLogCount),
                Kv("SystemErrorLogCount", SystemErrorLogCount),
                Kv("LedgerRowCount", LedgerRowCount),
                Kv("LedgerFromSeq", LedgerFromSeq),
                Kv("LedgerToSeq", LedgerToSeq),
                Kv("LedgerFirstPrevHash", LedgerFirstPrevHash ?? ""),
                Kv("LedgerLastRowHash", LedgerLastRowHash ?? ""),
                Kv("AuditBlockHash", AuditBlockHash ?? ""),
                Kv("ChainVerifiedAtArchive", ChainVerifiedAtArchive ? "True" : "False"),
                Kv("IsEncrypted", IsEncrypted ? "True" : "False"),
                Kv("FileSize", FileSize),
                Kv("FileSha256", FileSha256 ?? ""),
            };
            // Lines are joined by a bare "\n" with no trailing newline, so "SchemaVersion=1" and
            // "BusinessNui=5" become "SchemaVersion=1\nBusinessNui=5".
            return string.Join("\n", lines);
        }

        /// <summary>
        /// The int properties SchemaVersion and FiscalYear widen to long and use this overload,
        /// which keeps the digits and minus sign culture-independent.
        /// </summary>
        private static string Kv(string key, long value) =>
            key + "=" + value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// No escaping is applied, so the characters of the value go into the line unchanged.
        /// </summary>
        private static string Kv(string key, string value) => key + "=" + value;

        // UTC instants — Utc kind, "O" round-trips with the Z suffix.
        private static string Utc(DateTime d) =>
            DateTime.SpecifyKind(d, DateTimeKind.Utc).ToString("O", System.Globalization.CultureInfo.InvariantCulture);

        // Local-time business boundaries must NOT carry a Z suffix.
        // Unspecified kind through "O" emits no offset.
        private static string Local(DateTime d) =>
            DateTime.SpecifyKind(d, DateTimeKind.Unspecified).ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    }
}
