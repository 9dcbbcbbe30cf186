using System;
using System.Linq;
using CalneRel.Models.Fiscal;

namespace CalneRel.Services.Interfaces
{
    #region Fiscal Reconciliation Models

    /// <summary>
    /// Result of a verified paper reconciliation.
    /// </summary>
    public class FiscalReconciliationResult
    {
        public bool Success { get; set; }
        public FiscalResponse? ReissueResponse { get; set; }
        /// <summary>
        /// Empty string, not null, when no state was assigned.
        /// </summary>
        public string NewSubmissionState { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Response from an exchange operation (Exchange+ reconciliation)
    /// </summary>
    public class ExchangeResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// Return and NewSale default to empty responses, so a failed exchange still exposes
        /// non-null objects; check Success before relying on their contents.
        /// </summary>
        public FiscalResponse Return { get; set; } = new();
        public FiscalResponse NewSale { get; set; } = new();
        public string? Error { get; set; }
    }

    #endregion

    #region BH Transmission Context

    /// <summary>
    /// Operator-safe context of one BH transmission attempt: attempt number,
    /// NUIKF, environment, trigger, operator and a request payload hash,
    /// without any signature or token.
    /// </summary>
    public class FiscalTransmissionContext
    {
        public string TransactionNumber { get; set; } = "";
        public string Nuikf { get; set; } = "";
        public int AttemptNumber { get; set; }
        /// <summary>
        /// Only a SHA-256 of the request payload is kept, so the context can be shown to operators
        /// without the payload itself.
        /// </summary>
        public string PayloadSha256 { get; set; } = "";
        public string RequestUrl { get; set; } = "";
        public string Environment { get; set; } = ""; // Test / Prod
        /// <summary>
        /// Free-text values as listed; nothing here restricts them to that set.
        /// </summary>
        public string Trigger { get; set; } = ""; // background / mailbox / nuif / manual
        public string OperatorId { get; set; } = "";
    }

    #endregion
}
