namespace CalneRel.Core.Fiscal;

/// <summary>
/// What is known about a post to the Tatimore BE API.
///
/// The three questions that were previously collapsed into one answer are kept apart because the caller
/// needs all three, and an answer to fewer questions is an assumption.
///
///  1. Did we start writing the request to the socket? After that point the server may already have
///     processed it even though we never saw the reply.
///  2. What did the server actually answer, if anything?
///  3. Did we prove the two never exchanged anything? Connection refused, no route, no DNS names it, and
///     so on.
/// </summary>
public readonly record struct FiscalTransportAttempt(
    bool PayloadWriteStarted,
    // Null when the request was never constructed (the device has no registration yet) or was cancelled
    // before the socket was created.
    int? SocketErrorCode = null,
    // Null when no response was received at all, which includes receive timeouts.
    int? HttpStatus = null,
    // Whether the response body carried the transaction identifier (FIC / transactionID). A 200 without
    // one was not accepted and must not be treated as issued.
    bool HasTransactionId = false,
    // The connectivity probe already said the device is unreachable. Only meaningful for
    // DefinitelyNotSent and never evidence of receipt.
    bool DeviceKnownOffline = false,
    // A receive timeout is indistinguishable from a response that was lost on the way back.
    bool TimedOut = false);
