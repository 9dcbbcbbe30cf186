using CalneRel.Core.Fiscal.Document;
using CalneRel.Core.Printing;

namespace CalneRel.Services.Printing;

/// <summary>
/// The canonical print outcome for a fiscal receipt — the value every print lands in, so the three
/// paths (the only Print button, Kupiec Z/X/Slip, raports) report a
/// block or an acknowledged print the <b>same way</b> instead of each dialling its own message.
///
/// It wraps the protocol-free <see cref="PrintDelivery"/> with the problem list: empty
/// when the receipt printed; otherwise why not — a single category vocabulary (Printer239,
/// SdcDisplayMessage, EmptyCoupon, PrinterUnavailable, ReceiptTooLarge). It is dumb data: no Windows
/// print API, no MAUI. The yes-dialog keys off <see cref="Printed"/> and the blocked message off
/// <see cref="Cause"/>.
/// </summary>
public sealed record CanonicalPrintOutcome(
    PrintDelivery Delivery,
    IReadOnlyList<SnapshotProblem> Problems)
{
    /// <summary>True only when the receipt genuinely left — <see cref="Delivery"/> is the one confirmation value.</summary>
    public bool Printed => PrintDeliveryPolicy.IsSuccess(Delivery);

    /// <summary>True when the machine taxed, but the paper never left it — the electronic-archive duty stays (decree §1.4).</summary>
    public bool RequiresElectronicCopy => PrintDeliveryPolicy.RequiresElectronicCopy(Delivery);

    /// <summary>The user-facing line for this outcome — one centralized mapping, never reason-spelling UI logic.</summary>
    public string MessageKey => PrintDeliveryPolicy.MessageKey(Delivery);

    /// <summary>
    /// The single category a block is dominated by, or <see cref="PrintBlockCause.None"/> when the
    /// receipt printed. Classification comes from the problems' <see cref="SnapshotProblem.Field"/>,
    /// never from reason text.
    /// </summary>
    public PrintBlockCause Cause => Printed
        ? PrintBlockCause.None
        : PrintBlockCauses.Dominant(Problems.Select(p => p.Field));

    /// <summary>
    /// The outcome a print workflow records as a fiscal event (<see cref="PrintAttempt"/>) —
    /// the delivery, the joined reasons and the cause.
    /// </summary>
    public PrintAttempt AsAttempt() => new(Delivery, Explain(), Cause);

    /// <summary>
    /// The only factory with an empty problem list, so Cause is None and Explain yields an empty
    /// string; every other factory carries exactly one problem or the caller's list.
    /// </summary>
    public static CanonicalPrintOutcome Ok() => new(PrintDelivery.CompletedAsFarAsWindowsCanConfirm, Array.Empty<SnapshotProblem>());

    /// <summary>
    /// Queued and spooler errors are both filed under the "PrintJob" field, so Cause classifies
    /// them alike; the delivery value alone tells them apart.
    /// </summary>
    public static CanonicalPrintOutcome Queued(string reason) =>
        new(PrintDelivery.Queued, new[] { new SnapshotProblem("PrintJob", reason) });

    public static CanonicalPrintOutcome SpoolerError(string reason) =>
        new(PrintDelivery.SpoolerError, new[] { new SnapshotProblem("PrintJob", reason) });

    /// <summary>
    /// Field is what Cause classifies on, so it should name one of the category fields rather than
    /// free text.
    /// </summary>
    public static CanonicalPrintOutcome Fail(string field, string reason) =>
        new(PrintDelivery.Failed, new[] { new SnapshotProblem(field, reason) });

    /// <summary>
    /// The caller's list is kept as given; an empty list yields a failed outcome with no reasons
    /// and whatever Dominant returns for no fields.
    /// </summary>
    public static CanonicalPrintOutcome Fail(IReadOnlyList<SnapshotProblem> problems) => new(PrintDelivery.Failed, problems);

    public static CanonicalPrintOutcome NotAttempted(string field, string reason) =>
        new(PrintDelivery.NotAttempted, new[] { new SnapshotProblem(field, reason) });

    /// <summary>
    /// Reasons are joined in list order with "; ", so a single problem gives its reason unchanged
    /// and no problems give an empty string.
    /// </summary>
    public string Explain() => string.Join("; ", Problems.Select(p => p.Reason));
}
