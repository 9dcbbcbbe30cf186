using CalneRel.Core.Fiscal.Document;

namespace CalneRel.Core.Printing;

/// <summary>
/// What happened when the application asked a printer to print a coupon.
///
/// <para>
/// Printing operations return one of these instead of a <c>bool</c>. A timeout, a queued job and a
/// spooler fault all leave it unknown whether the paper exists, and treating them alike invites
/// issuing the same coupon twice.
/// </para>
/// </summary>
public sealed record PrintAttempt(
    PrintDelivery Delivery,
    string Detail = "",
    PrintBlockCause Cause = PrintBlockCause.None)
{
    /// <summary>
    /// True when the delivery state counts as a printed coupon. Use this to decide whether to close a
    /// sale or allow a retry, rather than comparing <see cref="Delivery"/> against a single value.
    /// </summary>
    public bool Printed => PrintDeliveryPolicy.IsSuccess(Delivery);

    /// <summary>
    /// Whether the coupon must also be delivered electronically is decided by the delivery policy
    /// from the delivery state alone, never from the cause.
    /// </summary>
    public bool RequiresElectronicCopy => PrintDeliveryPolicy.RequiresElectronicCopy(Delivery);
    public string MessageKey => PrintDeliveryPolicy.MessageKey(Delivery);

    /// <summary>Stable key for what went wrong.</summary>
    public string CauseKey => PrintBlockCauses.MessageKey(Cause);

    /// <summary>
    /// Whether trying again could help: only for an attempt that did not print and whose cause allows
    /// a retry.
    /// </summary>
    public bool RetryMayHelp => !Printed && PrintBlockCauses.RetryMayHelp(Cause);

    /// <summary>
    /// The only factory that counts as printed; it carries no cause, so its cause key is that of
    /// None.
    /// </summary>
    public static PrintAttempt Confirmed() => new(PrintDelivery.CompletedAsFarAsWindowsCanConfirm);

    public static PrintAttempt SentToDevice(string detail = "")
        => new(PrintDelivery.SentToDevice, detail);

    /// <summary>
    /// A timeout does not prove that no paper came out, so the cause stays at printer delivery
    /// rather than a document problem.
    /// </summary>
    public static PrintAttempt TimedOut(string detail = "")
        => new(PrintDelivery.TimedOut, detail, PrintBlockCause.PrinterDelivery);

    /// <summary>
    /// Defaults to a document cause because nothing reached the printer; callers may pass another
    /// cause when the refusal came from elsewhere.
    /// </summary>
    public static PrintAttempt NotAttempted(string detail = "",
            PrintBlockCause cause = PrintBlockCause.DocumentUnavailable)
        => new(PrintDelivery.NotAttempted, detail, cause);

    public static PrintAttempt Queued(string detail = "")
        => new(PrintDelivery.Queued, detail, PrintBlockCause.PrinterDelivery);

    public static PrintAttempt SpoolerError(string detail = "")
        => new(PrintDelivery.SpoolerError, detail, PrintBlockCause.PrinterDelivery);

    public static PrintAttempt Failed(string detail = "",
            PrintBlockCause cause = PrintBlockCause.PrinterDelivery)
        => new(PrintDelivery.Failed, detail, cause);
}
