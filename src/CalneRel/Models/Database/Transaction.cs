using System.Collections.Generic;
using CalneRel.Core;
using SQLite;

namespace CalneRel.Models.Database;

public class Transaction
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    /// <summary>
    /// Indexed but not unique, so the database does not reject duplicate numbers.
    /// </summary>
    [Indexed, NotNull]
    public string TransactionNumber { get; set; }

    [NotNull]
    public DateTime TransactionDate { get; set; }

    // ───── Money ─────

    /// <summary>
    /// Sub-total exclusive of VAT.
    /// </summary>
    [NotNull]
    public decimal SubTotal { get; set; }

    /// <summary>
    /// VAT on SubTotal; together the two give the gross total before any discount.
    /// </summary>
    [NotNull]
    public decimal TaxAmount { get; set; }

    [NotNull]
    public decimal TotalAmount { get; set; }

    public decimal DiscountAmount { get; set; }
    public DateTime? ModifiedDate { get; set; }
    public int UserId { get; set; }
    public string CustomerName { get; set; } = "";
    public string CustomerTaxId { get; set; } = "";
    public string CustomerAddress { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public string CustomerEmail { get; set; } = "";
    
    /// <summary>
    /// Whether this transaction has been synced to cloud database
    /// </summary>
    [Indexed]
    public bool IsSynced { get; set; }
    
    /// <summary>
    /// When this transaction was successfully synced
    /// </summary>
    public DateTime? SyncDate { get; set; }
    
    /// <summary>
    /// Last sync attempt time (for debugging sync failures)
    /// </summary>
    public DateTime? LastSyncAttempt { get; set; }
    
    /// <summary>
    /// Whether this transaction is voided (deleted but kept for records)
    /// </summary>
    public bool IsVoided { get; set; }
    
    /// <summary>
    /// When this transaction was voided
    /// </summary>
    public DateTime? VoidDate { get; set; }
    
    /// <summary>
    /// Whether this is an offline transaction (not yet sent to tax authority)
    /// </summary>
    public bool IsOffline { get; set; }
    
    /// <summary>
    /// Payment method: Cash, Card, Voucher, Cryptocurrency
    /// </summary>
    [NotNull]
    public string PaymentMethod { get; set; } = "Cash";
    
    /// <summary>
    /// Transaction status: Pending, Printed, Fiscalized, Completed, Failed
    /// </summary>
    [NotNull]
    public string Status { get; set; } = "Pending";
    
    /// <summary>
    /// Whether this is a test/training request to tax authority
    /// </summary>
    public bool IsTest { get; set; } = false;

    /// <summary>
    /// Sequence number for the day, assigned outside this record.
    /// </summary>
    public int DailyCouponNumber { get; set; }

    /// <summary>
    /// Change is the tendered amount minus the amount due; for example 50.00 tendered on 42.30
    /// gives 7.70.
    /// </summary>
    public decimal CashTendered { get; set; }

    public decimal ChangeReturned { get; set; }
    
    /// <summary>
    /// Additional notes or remarks
    /// </summary>
    public string Notes { get; set; } = "";
    
    /// <summary>
    /// Default uses local time, not UTC, unlike the Utc-suffixed fields.
    /// </summary>
    [NotNull]
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    
    /// <summary>
    /// Per-bill operator label (supervisor name for PIN-authorized receipts).
    /// </summary>
    public string OperatorNameOverride { get; set; } = "";

    /// <summary>
    /// Operator id for the bill (stable <c>User.Id</c> or supervisor id).
    /// </summary>
    public string OperatorExternalId { get; set; } = "";

    /// <summary>
    /// Server fiscal invoice number returned after a successful submission.
    /// </summary>
    public string FiscalNumber { get; set; } = "";
    
    /// <summary>
    /// Number of sync attempts made
    /// </summary>
    public int? SyncRetryCount { get; set; } = 0;
    
    /// <summary>
    /// Last sync error message (for debugging)
    /// </summary>
    public string SyncErrorMessage { get; set; } = "";
    
    // ───── Hybrid OnlineFisc Integration Fields ─────
    
    /// <summary>
    /// Tax-server hardware/system identifier that issued this fiscal record.
    /// </summary>
    public string FiscalDeviceId { get; set; } = "";
    
    /// <summary>
    /// Official receipt number from OnlineFisc (e.g., "KE-001-0001234")
    /// </summary>
    public string ReceiptNumber { get; set; } = "";
    
    /// <summary>
    /// Reason for voiding this transaction
    /// </summary>
    public string VoidReason { get; set; } = "";
    
    /// <summary>
    /// Reference number for card/voucher transactions
    /// </summary>
    public string ReferenceNo { get; set; } = "";
    
    /// <summary>
    /// Format: "Method1:Amount1;Method2:Amount2" (e.g., "Cash:50.00;Card:25.50")
    /// </summary>
    public string PaymentsJson { get; set; } = "";
    
    // ───── Submission state + tax-server result fields ─────

    /// <summary>
    /// Outcome of the most recent fiscal submission attempt (raw string,
    /// stored verbatim).
    /// </summary>
    [Indexed]
    public string SubmissionState { get; set; } = "NotSent";

    /// <summary>
    /// URA 2360 <c>clientReceiptNo</c> inside the nested reference coupon JSON.
    /// </summary>
    public string AtkTransactionId { get; set; } = "";

    /// <summary>
    /// URA 2360 BEN at issue time.
    /// </summary>
    public string FiscalBusinessNuiAtIssue { get; set; } = "";

    /// <summary>URA 2360 POS number (fiscalDeviceId on the wire).</summary>
    public string FiscalPosIdAtIssue { get; set; } = "";

    /// <summary>URA 2360 branch number (hdrBranchNo on the wire).</summary>
    public string FiscalBranchIdAtIssue { get; set; } = "";

    /// <summary>URA 2360 client/application id (clientId header).</summary>
    public string FiscalApplicationIdAtIssue { get; set; } = "";

    /// <summary>Selected environment on the wire issue date.</summary>
    public string FiscalEnvironmentAtIssue { get; set; } = "";

    /// <summary>
    /// Fingerprint of the client certificate on the wire issue date.
    /// </summary>
    public string FiscalCertificateFingerprintAtIssue { get; set; } = "";

    /// <summary>
    /// Optional certificate subject snapshot.
    /// </summary>
    public string FiscalCertificateSubjectAtIssue { get; set; } = "";

    /// <summary>
    /// Set when the Fiscal...AtIssue fields are captured; null before then.
    /// </summary>
    public DateTime? FiscalIdentityCapturedUtc { get; set; }

    /// <summary>
    /// URA 2360 <c>atkCouponId</c>: numeric provider/reference coupon id.
    /// 0 when not issued yet.
    /// </summary>
    public long AtkCouponId { get; set; }

    /// <summary>URA 2360 raw textual ATK coupon identifier.</summary>
    public string? AtkCouponIdText { get; set; }

    /// <summary>Normal or Reference, normalized at issue capture.</summary>
    public string? FiscalCouponTypeAtIssue { get; set; }

    /// <summary>Parent ATK/provider id as text.</summary>
    public string? ReferenceCouponIdAtIssue { get; set; }

    // ───── Offline duplicate-bill detection ─────

    /// <summary>
    /// The local <see cref="Transaction.Id"/> of the sale being corrected.
    /// </summary>
    [Indexed]
    public int? CorrectsTransactionId { get; set; }

    /// <summary>
    /// Moment this transaction was issued offline. Null for online transactions.
    /// </summary>
    public DateTime? IssuedOfflineUtc { get; set; }

    /// <summary>
    /// UTC time when this transaction's correction effects were applied.
    /// </summary>
    public DateTime? CorrectionEffectsAppliedUtc { get; set; }

    /// <summary>
    /// Last fiscal submission outcome/update.
    /// </summary>
    public DateTime? LastSubmissionUtc { get; set; }

    /// <summary>
    /// Null while the fiscal fields can still change.
    /// </summary>
    public DateTime? FiscalFrozenUtc { get; set; }

    /// <summary>
    /// Fiscal issuance time captured after the remote server accepted the request.
    /// </summary>
    public DateTime? FiscalIssuedAtUtc { get; set; }

    /// <summary>
    /// Link to the integration inbox record that created this business result.
    /// Null for normal operator-created sales.
    /// </summary>
    public int? IntegrationInboxId { get; set; }

    /// <summary>UI hint for the transaction issuance lane.</summary>
    public string IssuanceChannel { get; set; }

    /// <summary>
    /// Serialized receipt snapshot.
    /// </summary>
    public string ReceiptSnapshotJson { get; set; }

    /// <summary>Snapshot wire version.</summary>
    public int? ReceiptSnapshotVersion { get; set; }

    /// <summary>
    /// Hash of the receipt snapshot.
    /// </summary>
    public string ReceiptSnapshotHash { get; set; }

    // ───── UI-bound derived status (computed at query time) ─────

    /// <summary>Label for the sync-status pill.</summary>
    [Ignore]
    public string SyncStatusDisplay => GetSyncStatusDisplay();

    /// <summary>Hex color for the sync-status pill foreground.</summary>
    [Ignore]
    public string SyncStatusColor => GetSyncStatusColor();

    /// <summary>
    /// Volatile marker; nothing writes it to SQLite.
    /// </summary>
    [Ignore]
    public bool HasCommittedCancellation { get; set; }

    // ───── Line-item collection ─────

    /// <summary>
    /// Child line items.
    /// Marked Ignore so SQLite-net doesn't try to read it as a column.
    /// </summary>
    [Ignore]
    public List<TransactionItem> Items { get; set; } = new();

    // ───── Private helpers ─────

    private string GetSyncStatusDisplay()
        => Status switch
        {
            "Completed"  => "✅ Completed",
            "Fiscalized" => "🏛️ Fiscalized",
            "Printed"    => "🖨️ Printed",
            "Failed"     => "❌ Failed",
            "Draft"      => "📝 Draft",
            _            => "❓ Unknown"
        };

    /// <summary>
    /// Unknown statuses, including "Pending", fall to a neutral grey and the "Unknown" label.
    /// </summary>
    private string GetSyncStatusColor()
        => Status switch
        {
            "Completed"  => "#10B981",
            "Fiscalized" => "#3B82F6",
            "Printed"    => "#F59E0B",
            "Failed"     => "#EF4444",
            "Draft"      => "#9CA3AF",
            _            => "#6B7280"
        };
}
