using System.Globalization;
using CalneRel.Core.Connector;
using CalneRel.Models.Database;
using CalneRel.Models.Fiscal;

namespace CalneRel.Services.Connector;

/// <summary>Outcome of resolving a <c>/Return</c> against the original sale.</summary>
public sealed record ReturnResolution(
    CorrectionResolutionStatus Status,
    IReadOnlyList<ReturnItemSelection> Selections,
    string? RejectionCode,
    string? RejectionMessage)
{
    /// <summary>
    /// Ok depends only on Status; a rejection is marked by Status, not by whether the code or
    /// message is set.
    /// </summary>
    public bool Ok => Status == CorrectionResolutionStatus.Ok;

    /// <summary>
    /// Rejections always carry an empty selection list, so callers can read Selections without a
    /// null check.
    /// </summary>
    public static ReturnResolution Reject(string code, string message) =>
        new(CorrectionResolutionStatus.Rejected, Array.Empty<ReturnItemSelection>(), code, message);
}

/// <summary>Outcome of resolving a <c>/Cancel</c> against the original sale.</summary>
public sealed record CancelResolution(
    CorrectionResolutionStatus Status,
    string? RejectionCode,
    string? RejectionMessage)
{
    public bool Ok => Status == CorrectionResolutionStatus.Ok;

    public static CancelResolution Reject(string code, string message) =>
        new(CorrectionResolutionStatus.Rejected, code, message);
}

/// <summary>
/// Resolves TELRADOR lifecycle messages against the original sale persisted here.
///
/// <para>The original row must be confirmed (here <c>SubmissionState=="Confirmed"</c>) and not already cancelled
/// (<c>Status=="Cancelled"</c>). A cancel after a partial return is refused, since cancel carries no per-item list
/// and would otherwise cancel the whole sale rather than the remainder.
/// </para>
/// </summary>
public static class OriginalSaleResolver
{
    /// <summary>Resolves a <c>/Return</c> to the per-item selections <see cref="ReturnService"/> consumes.</summary>
    public static ReturnResolution ResolveReturn(
        Transaction original,
        IReadOnlyList<TransactionItem> items,
        IReadOnlyList<ReturnLineV1> lines)
    {
        // Confirmation is checked before cancellation, so an unconfirmed, cancelled sale is
        // reported as not confirmed.
        if (!IsConfirmed(original))
            return ReturnResolution.Reject("ORIGINAL_NOT_CONFIRMED", $"Original sale {original.TransactionNumber} is not confirmed at ATK (state {original.SubmissionState}).");
        if (IsCancelled(original))
            return ReturnResolution.Reject("ORIGINAL_ALREADY_CANCELLED", $"Original sale {original.TransactionNumber} is already cancelled.");

        // The first failing line rejects the whole return and no partial selection list is
        // returned; selections are kept in request order.
        var selections = new List<ReturnItemSelection>(lines.Count);
        foreach (ReturnLineV1 line in lines)
        {
            // The line id is run through the same canonical text form as SourceLineId so the
            // ordinal equality below compares like with like.
            string key = CanonicalEncoding.Text(line.OriginalLineId);
            // Identity is the per-line key alone; resolving positionally would attach a credit line to
            // whatever occupied that slot.
            TransactionItem? match = items.FirstOrDefault(i => i.SourceLineId == key);
            if (match is null)
                return ReturnResolution.Reject("RETURN_LINE_NOT_FOUND", $"Original line '{line.OriginalLineId}' was not found on sale {original.TransactionNumber}.");

            // Remaining is what the line still holds after earlier returns, e.g. Quantity 5 with
            // ReturnedQuantity 2 allows at most 3 more.
            decimal remaining = match.Quantity - match.ReturnedQuantity
                - selections.Where(s => s.TransactionItemId == match.Id).Sum(s => s.Quantity);
            // An unparsable or empty quantity parses to zero and passes both checks below, giving
            // a zero-quantity selection rather than a rejection.
            decimal requested = ParseQuantity(line.ReturnedQuantity);
            if (requested < 0m)
                return ReturnResolution.Reject("RETURN_QUANTITY_INVALID", $"Return of {requested} for line '{line.OriginalLineId}' is not a valid quantity.");
            // Each line is checked against the remainder left after earlier request lines naming
            // the same original line, so together they never exceed what the line still holds.
            if (requested > remaining)
                return ReturnResolution.Reject("RETURN_QUANTITY_EXCEEDS_REMAINING", $"Return of {requested} for line '{line.OriginalLineId}' exceeds the remaining {remaining}.");

            selections.Add(new ReturnItemSelection { TransactionItemId = match.Id, Quantity = requested });
        }

        // An empty request list gets through the loop and resolves to Ok with no selections.
        return new ReturnResolution(CorrectionResolutionStatus.Ok, selections, null, null);
    }

    /// <summary>
    /// Resolves a <c>/Cancel</c> to the whole original. TELRADOR's cancel carries no per-item list, so it
    /// cancels the entire sale; a sale with any returned quantity is refused rather than cancelling the remainder.
    /// </summary>
    public static CancelResolution ResolveCancel(Transaction original, IReadOnlyList<TransactionItem> items)
    {
        // Uses the same two checks and codes as a return, so both paths report an unconfirmed or
        // cancelled original alike.
        if (!IsConfirmed(original))
            return CancelResolution.Reject("ORIGINAL_NOT_CONFIRMED", $"Original sale {original.TransactionNumber} is not confirmed at ATK (state {original.SubmissionState}).");
        if (IsCancelled(original))
            return CancelResolution.Reject("ORIGINAL_ALREADY_CANCELLED", $"Original sale {original.TransactionNumber} is already cancelled.");

        // Any returned quantity above zero on any line blocks the cancel, so even a single
        // returned unit makes the whole sale uncancellable here.
        bool anyReturned = items.Any(i => i.ReturnedQuantity > 0);
        if (anyReturned)
            return CancelResolution.Reject("CANCEL_AFTER_PARTIAL_RETURN", $"Original sale {original.TransactionNumber} has a return; cancel the return path instead.");

        return new CancelResolution(CorrectionResolutionStatus.Ok, null, null);
    }

    // ==========================================================================================
    // Predicates over the EXISTING Transaction states. Narrow seams over private string literals.
    // ==========================================================================================
    private static bool IsConfirmed(Transaction t) => string.Equals(t.SubmissionState, "Confirmed", StringComparison.Ordinal);
    /// <summary>
    /// Status is matched ignoring case, whereas SubmissionState is matched exactly, so "confirmed"
    /// in lower case does not count as confirmed.
    /// </summary>
    private static bool IsCancelled(Transaction t) => string.Equals(t.Status, "Cancelled", StringComparison.OrdinalIgnoreCase);

    // Invariant-culture parse of the returned quantity; anything unparsable counts as zero.
    private static decimal ParseQuantity(string? raw) =>
        decimal.TryParse((raw ?? string.Empty).Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out decimal q) ? q : 0m;
}

/// <summary>The intended outward effect of TELRADOR's Actor, without writing any local rows.</summary>
public sealed record SalesChannelActor(int UserId, bool IsAdmin);

/// <summary>A side-effect-free local proposal from a TELRADOR Actor.</summary>
public sealed record SalesChannelActivationRequest(
    SalesChannelActor Actor,
    string SourceSystem,
    string SourceInstanceId,
    string Transport,
    string ResultCapability,
    string DeclaredNui,
    string DeclaredBranchId,
    string DeclaredPosId,
    string DeclaredEnvironment,
    string ConsentVersion,
    string Reason);

/// <summary>The result of a lifecycle transition.</summary>
public sealed record SalesChannelTransitionResult(
    bool Success,
    IReadOnlyList<ValidationError> Errors,
    ConnectorOperatingState State);
