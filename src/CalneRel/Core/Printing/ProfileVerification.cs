namespace CalneRel.Core.Printing;

/// <summary>
/// Whether a printer profile has been verified for fiscal coupons. Pending is the state before any
/// verification.
/// </summary>
public enum ProfileVerification
{
    Pending,
    Verified,
    Invalidated,
}
