/*
 * One coupon as exported, shared by the CSV writer and the text layout. Date and time values
 * arrive as preformatted strings and are printed as given. Strings default to empty, so writers
 * need no null checks, while the layout shows blank values as dashes and the CSV writes them as
 * empty fields.
 */
namespace CalneRel.Core.Export;

public sealed class UntransmittedExportRow
{
    /// <summary>
    /// Written to CSV through UntransmittedExportClassifier.BucketCode.
    /// </summary>
    public UntransmittedBucket Bucket { get; set; }
    public string TransactionNumber { get; set; } = "";
    public string DateTimeLocal { get; set; } = "";
    public decimal TotalAmount { get; set; }
    public decimal TaxAmount { get; set; }
    /// <summary>
    /// Defaults to "EUR" when the caller sets nothing.
    /// </summary>
    public string Currency { get; set; } = "EUR";
    public string PaymentSummary { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string CustomerTaxId { get; set; } = "";
    public string SubmissionState { get; set; } = "";
    public string Status { get; set; } = "";
    public bool IsOffline { get; set; }
    public bool IsTest { get; set; }
    public string Nuikf { get; set; } = "";
    public string AtkTransactionId { get; set; } = "";
    public string LastSubmissionUtc { get; set; } = "";
    public int SyncRetryCount { get; set; }
    public string LastError { get; set; } = "";

    public string Operator { get; set; } = "";

    public string ItemSummary { get; set; } = "";

    /// <summary>
    /// The fields ending in AtIssue, together with IdentityCapturedUtc, make up the identity block.
    /// The layout prints that block only when the fingerprint, NUI or capture time is non-blank.
    /// </summary>
    public string FiscalNuiAtIssue { get; set; } = "";

    public string FiscalPosAtIssue { get; set; } = "";

    public string FiscalBranchAtIssue { get; set; } = "";

    public string FiscalEnvAtIssue { get; set; } = "";

    public string CertFingerprintAtIssue { get; set; } = "";

    public string CertSubjectAtIssue { get; set; } = "";

    public string IdentityCapturedUtc { get; set; } = "";

    /// <summary>
    /// Defaults to an empty array. The layout also tolerates null here and then prints no item
    /// list.
    /// </summary>
    public IReadOnlyList<UntransmittedExportItem> Items { get; set; } = Array.Empty<UntransmittedExportItem>();
}
