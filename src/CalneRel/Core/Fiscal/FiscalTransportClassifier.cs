namespace CalneRel.Core.Fiscal;

/// <summary>
/// Turns one transport attempt into a stored outcome without ever reporting as issued what the
/// server did not confirm. Every path that lacks proof of either receipt or non-delivery ends in
/// PossiblySent.
/// </summary>
public static class FiscalTransportClassifier
{
    // Windows WinSock socket errors that mean the connection never reached the server at all, so the
    // server provably never starts processing and no reconciliation is needed.
    private const int HostNotFound = 11001;              // WSAHOST_NOT_FOUND
    private const int TryAgain = 11002;                  // WSATRY_AGAIN
    private const int NoRecovery = 11003;                // WSANO_RECOVERY
    private const int NoData = 11004;                    // WSANO_DATA
    private const int ConnectionRefused = 10061;         // WSAECONNREFUSED
    private const int NetworkUnreachable = 10051;        // WSAENETUNREACH
    private const int HostUnreachable = 10065;           // WSAEHOSTUNREACH
    private const int NetworkDown = 10050;               // WSAENETDOWN
    private const int AccessDenied = 10013;              // WSAEACCES: the OS refused the route

    private static bool IsConnectPhase(int code) => code is
        HostNotFound or TryAgain or NoRecovery or NoData or
        ConnectionRefused or NetworkUnreachable or HostUnreachable or NetworkDown or AccessDenied;

    /// <summary>
    /// Classifies one attempt against the conservative rules.
    ///
    /// Order matters. A response that arrived is decisive and beats every inference.
    /// </summary>
    public static FiscalTransportOutcome Classify(FiscalTransportAttempt attempt)
    {
        // Any status code, including an error, is checked before the write and socket flags,
        // because a received reply settles what those flags can only suggest.
        if (attempt.HttpStatus is { } status)
        {
            // Both parts are required: a 200 without a transaction id falls through to
            // PossiblySent below.
            if (status == 200 && attempt.HasTransactionId)
                return FiscalTransportOutcome.Confirmed;

            // Any other 2xx is an answer, but without a transaction id it proves nothing about issuance.
            // Treat it as possibly sent and let reconciliation resolve it rather than reporting it issued.
            return status is >= 200 and < 300
                ? FiscalTransportOutcome.PossiblySent
                : FiscalTransportOutcome.Rejected;
        }

        // No response at all from here on. The bytes may nevertheless have left the machine.
        if (attempt.PayloadWriteStarted)
            return FiscalTransportOutcome.PossiblySent;

        // From here the payload was certainly never transmitted.
        if (attempt.SocketErrorCode is { } code && IsConnectPhase(code))
            return FiscalTransportOutcome.DefinitelyNotSent;

        // The probe saying the device is unreachable also means we never completed a write.
        if (attempt.DeviceKnownOffline && attempt.SocketErrorCode is null && !attempt.TimedOut)
            return FiscalTransportOutcome.DefinitelyNotSent;

        // Reached by a timeout, by a socket error outside the connect-phase list, or when nothing
        // at all is known. None of these rules out receipt.
        return FiscalTransportOutcome.PossiblySent;
    }

    /// <summary>The state every submission starts from until it is classified.</summary>
    public static FiscalTransportOutcome NotAttempted() => FiscalTransportOutcome.NotAttempted;

    /// <summary>
    /// Only these outcomes may be resent without first asking the device whether it already has the
    /// document. Everything else requires reconciliation first.
    /// </summary>
    public static bool IsSafeToRetry(FiscalTransportOutcome outcome) =>
        outcome is FiscalTransportOutcome.NotAttempted or FiscalTransportOutcome.DefinitelyNotSent;

    /// <summary>
    /// PossiblySent is the only outcome that needs reconciliation. Confirmed and Rejected already
    /// carry the server's answer.
    /// </summary>
    public static bool RequiresReconciliation(FiscalTransportOutcome outcome) =>
        outcome == FiscalTransportOutcome.PossiblySent;

    /// <summary>Maps an outcome onto the stored submission state.</summary>
    public static string ToSubmissionState(FiscalTransportOutcome outcome) => outcome switch
    {
        FiscalTransportOutcome.Confirmed => "Confirmed",
        FiscalTransportOutcome.Rejected => "Rejected",
        FiscalTransportOutcome.PossiblySent => "SentUnconfirmed",

        // NotAttempted and DefinitelyNotSent both mean the server never started processing, so the
        // invoice is still issuable and not reconciled.
        _ => "NotSent"
    };

    /// <summary>
    /// PossiblySent counts as offline here even though its bytes may have arrived, because it still
    /// lacks a transaction id.
    /// </summary>
    public static bool IsIssuedOffline(FiscalTransportOutcome outcome) =>
        outcome is FiscalTransportOutcome.NotAttempted or FiscalTransportOutcome.DefinitelyNotSent or FiscalTransportOutcome.PossiblySent;
}
