/*
 * Plain result and request classes with no SQLite attributes. FiscalResponse reports the outcome
 * of a fiscal call: success, messages, flags for retry, reconciliation and network failure, HTTP
 * details, and an optional resulting Transaction. QrCodeRequest pairs a citizen id with a QR
 * string, and ReturnItemSelection names a transaction item and a quantity.
 */
using System.Text.Json.Serialization;
using CalneRel.Core.Fiscal;
using CalneRel.Models.Database;

namespace CalneRel.Models.Fiscal
{
    public class FiscalResponse
    {
        public ulong? TransactionId { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public Transaction? ResultTransaction { get; set; }
        /// <summary>
        /// Declared nullable but initialised to empty, so readers may see either null or an empty
        /// string when there is no error.
        /// </summary>
        public string? Error { get; set; } = string.Empty;
        public bool IsNetworkFailure { get; set; }
        public bool RequiresReconciliation { get; set; }
        public bool SafeToRetry { get; set; }
        public FiscalTransportOutcome? TransportOutcome { get; set; }
        public string? DependencyCode { get; set; }
        public bool PreSendAborted { get; set; }
        public string? ConfigurationField { get; set; }
        public int? HttpStatus { get; set; }
        public string RawResponseBody { get; set; } = string.Empty;

        public bool CouponIssued { get; set; }

        public bool OwnershipOverrideOffered { get; set; }
    }

    public class QrCodeRequest
    {
        public long CitizenId { get; set; }
        public string QrCode { get; set; } = string.Empty;
    }

    public class ReturnItemSelection
    {
        public int TransactionItemId { get; set; }
        /// <summary>
        /// A decimal, so a selection can name a fractional quantity.
        /// </summary>
        public decimal Quantity { get; set; }
    }
}
