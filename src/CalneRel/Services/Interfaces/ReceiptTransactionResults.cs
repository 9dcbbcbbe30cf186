/*
 * Result holders for three jobs: turning receipts into transactions, checking product price
 * matches and checking transaction totals. They only store values and derive summary text from
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalneRel.Models.Database;
using Transaction = CalneRel.Models.Database.Transaction;

namespace CalneRel.Services.Interfaces
{
    public class ReceiptTransactionResult
    {
        public bool IsSuccess { get; set; }
        public Transaction Transaction { get; set; }
        public List<TransactionItem> TransactionItems { get; set; } = new List<TransactionItem>();
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        public string FileName { get; set; } = "";
        /// <summary>
        /// Defaults to the local time when the object is built, not when processing ends.
        /// </summary>
        public DateTime ProcessedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// The Has* and summary members tolerate null lists, which give false or an empty string.
        /// Messages are joined with "; ", so two errors a and b read "a; b".
        /// </summary>
        public bool HasErrors => Errors?.Any() == true;
        public bool HasWarnings => Warnings?.Any() == true;
        public string ErrorSummary => string.Join("; ", Errors ?? new List<string>());
        public string WarningSummary => string.Join("; ", Warnings ?? new List<string>());

        /// <summary>
        /// A success reads, for example, "Transaction T1 created with 3 items". A null number
        /// prints as blank and null items count as 0. A failure reads "Failed: " followed by the
        /// joined errors.
        /// </summary>
        public string Summary => IsSuccess
            ? $"Transaction {Transaction?.TransactionNumber} created with {TransactionItems?.Count ?? 0} items"
            : $"Failed: {ErrorSummary}";
    }

    /// <summary>
    /// IsValid is set by the producer on its own. HasErrors only reports whether the Errors list
    /// has entries.
    /// </summary>
    public class ProductMatchValidationResult
    {
        public bool IsValid { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        public List<ProductMismatch> Mismatches { get; set; } = new List<ProductMismatch>();

        public bool HasErrors => Errors?.Any() == true;
        public bool HasWarnings => Warnings?.Any() == true;
    }

    public class ProductMismatch
    {
        public string ReceiptItemName { get; set; } = "";
        public string ProductName { get; set; } = "";
        public decimal ReceiptPrice { get; set; }
        public decimal ProductPrice { get; set; }
        public string MismatchType { get; set; } = "";
        public string Description { get; set; } = "";
    }

    public class TransactionCalculationResult
    {
        public decimal SubTotal { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public bool CalculationsMatch { get; set; }
        public List<string> CalculationWarnings { get; set; } = new List<string>();
    }
}
