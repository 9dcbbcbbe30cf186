/*
 * Names each place on a coupon where a full-width rule is drawn, including open and close pairs
 * around sections.
 */
namespace CalneRel.Core.Fiscal.Document;

/// <summary>Where on the coupon a rule stands.</summary>
public enum ReceiptRuleRole
{
    AfterIdentity,
    AfterOriginalReference,
    UnderColumnHeader,
    AboveInvoiceDiscount,
    BelowInvoiceDiscount,
    AboveGrandTotal,
    BelowGrandTotal,
    AfterVatBlock,
    ReturnSectionOpen,
    ReturnSectionClose,
    AboveTotalReturned,
    BelowTotalReturned,
}
