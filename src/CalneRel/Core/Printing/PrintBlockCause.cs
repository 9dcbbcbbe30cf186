namespace CalneRel.Core.Printing;

/// <summary>Why a coupon did not print; see <see cref="PrintBlockCauses"/>.</summary>
public enum PrintBlockCause
{
    None,
    NoPrinter,
    PaperTooShort,
    PrinterDelivery,
    FiscalIdentityInvalid,
    CouponDataInvalid,
    DocumentUnavailable,
}
