/*
 * Holds the error_code strings and maps a fiscalisation verdict to one of them.
 */
namespace CalneRel.Core;

/// <summary>
/// The error_code strings recorded for a fiscalisation attempt and shown in status and the sale screen.
/// </summary>
public static class FiscalErrorCodes
{
    public const string Confirmed = "FISCAL_CONFIRMED";
    public const string AtkRejected = "ATK_REJECTED";
    public const string AtkUnconfirmed = "ATK_UNCONFIRMED";
    public const string OfflineNotSent = "OFFLINE_NOT_SENT";
    public const string AtkDnsFail = "ATK_DNS_FAIL";
    public const string AtkTlsFail = "ATK_TLS_FAIL";
    public const string PrinterFail = "PRINTER_FAIL";

    /// <summary>
    /// Checks run in priority order: success, then reconciliation, then retry or network failure.
    /// Success false with both reconciliation and retry set gives ATK_UNCONFIRMED. This method
    /// yields only four codes; the DNS, TLS and printer codes never come from here.
    /// </summary>
    public static string FromVerdict(bool success, bool safeToRetry, bool requiresReconciliation, bool isNetworkFailure)
    {
        if (success)
        {
            return Confirmed;
        }
        if (requiresReconciliation)
        {
            return AtkUnconfirmed;
        }
        if (safeToRetry || isNetworkFailure)
        {
            return OfflineNotSent;
        }
        return AtkRejected;
    }
}
