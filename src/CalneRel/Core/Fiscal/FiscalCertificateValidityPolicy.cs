namespace CalneRel.Core.Fiscal;

/// <summary>
/// Client-side gate for POST /Splitting. RS refuses every coupon on a store whose
/// certificate has expired, so sending them is pure channel load.
///
/// The bit belongs on FiscalTerminal because only terminal rows carry CertExpireDate.
/// </summary>
public static class FiscalCertificateValidityPolicy
{
    /// <summary>
    /// True while the store (its terminal's certificate) is expired, so a coupon may not
    /// be sent. Callers that cannot identify the terminal must pass false here: the
    /// gate must fail open and defer to RS's own refusal rather than hide a coupon behind
    /// an uncertain read of local data.
    /// </summary>
    public static bool BlocksIssuance(bool isExpired) => isExpired;
}
