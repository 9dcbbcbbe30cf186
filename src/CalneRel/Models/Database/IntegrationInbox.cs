/*
 * Holds inbound integration commands, one per row, in a table named IntegrationInbox after the
 * class, since no Table attribute is set. Every string except CorrelationId and the two LastError
 * columns is NotNull and has a default; Operation starts as "SALE" and ProcessingState as
 * "Received". SourceKey, FiscalPayloadHash and ProcessingState are indexed but not unique, so the
 * schema does not reject duplicates, while lookups by source, payload hash or state avoid scans.
 */
using SQLite;

namespace CalneRel.Models.Database
{
    public class IntegrationInbox
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [NotNull]
        public string Operation { get; set; } = "SALE";

        [NotNull][Indexed]
        public string SourceKey { get; set; } = "";

        [NotNull]
        public string SourceSystem { get; set; } = "";

        [NotNull]
        public string SourceInstanceId { get; set; } = "";

        [NotNull]
        public string SourceDocumentId { get; set; } = "";

        [NotNull]
        public string MessageId { get; set; } = "";

        public string? CorrelationId { get; set; }

        [NotNull][Indexed]
        public string FiscalPayloadHash { get; set; } = "";

        [NotNull]
        public string EnvelopeHash { get; set; } = "";

        [NotNull]
        public string SchemaVersion { get; set; } = "";

        [NotNull]
        public string ReferenceDataVersion { get; set; } = "";

        [NotNull]
        public string Transport { get; set; } = "";

        [NotNull]
        public string ResultMode { get; set; } = "";

        [NotNull]
        public string CommandJson { get; set; } = "";

        [NotNull][Indexed]
        public string ProcessingState { get; set; } = "Received";

        public int PayloadSizeBytes { get; set; }
        public DateTime ReceivedAtUtc { get; set; }
        /// <summary>
        /// ClaimedAtUtc and CompletedAtUtc stay null until set, while ReceivedAtUtc, CreatedAtUtc
        /// and UpdatedAtUtc are non-nullable and read as DateTime.MinValue if never set.
        /// </summary>
        public DateTime? ClaimedAtUtc { get; set; }
        public DateTime? CompletedAtUtc { get; set; }
        public string? LastErrorCode { get; set; }
        public string? LastErrorMessage { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }
}
