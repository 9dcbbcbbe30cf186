using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// The proof a Storno/Return coupon is built from: the original coupon's number and its sealed
/// snapshot, with the seal verified.
///
/// A correction printed from anything but the original's own frozen prices would change the fiscal
/// identity of an invoice whose history is supposed to be reproducible.
/// </summary>
public sealed record CorrectionSourceResult(
    FiscalReceiptSnapshot? Original,
    IReadOnlyList<SnapshotProblem> Problems)
{
    /// <summary>
    /// Both conditions are checked, because the record constructor can be given an original
    /// together with a non-empty problem list.
    /// </summary>
    public bool IsVerified => Original is not null && Problems.Count == 0;

    public string Explain() => string.Join(" ", Problems.Select(p => p.Reason));

    public static CorrectionSourceResult Ok(FiscalReceiptSnapshot original) => new(original, Array.Empty<SnapshotProblem>());
    public static CorrectionSourceResult Fail(params SnapshotProblem[] problems) => new(null, problems);
}

/// <summary>
/// Verifies that a Storno or Return coupon is built from the original coupon's own sealed
/// snapshot, and that every returned line is the same product the original sold.
///
/// A correction that cannot prove its source must not be issued: the alternative is rebuilding the
/// coupon from the catalogue, which would silently credit a price the customer was never charged.
/// </summary>
public static class CorrectionSourcePolicy
{
    /// <summary>
    /// Verifies that <paramref name="snapshotJson"/> really belongs to the coupon whose number the
    /// correction refers to, and that it holds the exact bytes that were frozen when that coupon
    /// was issued.
    ///
    /// For a Return every id in <paramref name="returnedSourceItemIds"/> must map to exactly one line
    /// of the original, or the return is rejected. A Storno reverses the whole coupon and passes no keys.
    /// </summary>
    public static CorrectionSourceResult Verify(
        string? expectedCouponNumber,
        string? snapshotJson,
        int snapshotVersion,
        string? snapshotHash,
        FiscalDocumentKind kind,
        IReadOnlyList<int>? returnedSourceItemIds = null)
    {
        // A sale is refused before the seal is opened. Its outcome never depends on the snapshot
        // contents.
        if (kind == FiscalDocumentKind.Sale)
            return CorrectionSourceResult.Fail(new SnapshotProblem("Kind", "A sale is not a correction, so it has no corrected coupon to verify."));

        // Seal failure returns at once and does not collect further problems, because nothing in
        // an unverified snapshot can be relied on.
        var opened = FiscalReceiptSnapshotSeal.Open(snapshotJson, snapshotVersion, snapshotHash);
        if (!opened.IsValid)
            return CorrectionSourceResult.Fail(new SnapshotProblem("OriginalSnapshot",
                "The coupon being corrected has no verifiable sealed snapshot (" + opened.Problem!.Reason + ") " +
                "so its prices cannot be reproduced. The correction needs manual review; it must not be rebuilt from " +
                "the product catalogue or from live prices."));

        var original = opened.Snapshot!;
        var problems = new List<SnapshotProblem>();

        // The checks from here onward accumulate, so the operator sees every problem at once and
        // not just the first.
        if (original.DocumentKind != (int)FiscalDocumentKind.Sale)
            problems.Add(new SnapshotProblem("OriginalKind", "The coupon being corrected is itself a correction, not a sale. It needs manual review."));

        // A blank expected number skips the cross-check entirely. Only a non-blank number has to
        // match exactly, compared ordinally and so case-sensitively.
        if (!string.IsNullOrWhiteSpace(expectedCouponNumber) &&
            !string.Equals(original.CouponNumber, expectedCouponNumber, StringComparison.Ordinal))
            problems.Add(new SnapshotProblem("OriginalCouponNumber",
                $"The sealed snapshot belongs to coupon {original.CouponNumber}, not to {expectedCouponNumber}. " +
                "The correction needs manual review."));

        if (original.DailyCouponNumber <= 0)
            problems.Add(new SnapshotProblem("OriginalDailyCouponNumber",
                "The coupon being corrected carries no allocated fiscal daily number, so the " +
                "original-coupon reference required on a correction cannot be printed. It needs " +
                "manual review; the historical number must not be altered."));

        if (original.Items is null || original.Items.Count == 0)
            problems.Add(new SnapshotProblem("OriginalItems", "The coupon being corrected has no frozen lines. It needs manual review."));

        // Storno skips the line mapping, because it reverses the whole coupon.
        if (kind == FiscalDocumentKind.Return)
            CollectReturnMappingProblems(original, returnedSourceItemIds, problems);

        // Any problem discards the original, so a caller cannot use a snapshot that only partly
        // passed.
        return problems.Count > 0
            ? new CorrectionSourceResult(null, problems)
            : CorrectionSourceResult.Ok(original);
    }

    private static void CollectReturnMappingProblems(
        FiscalReceiptSnapshot original,
        IReadOnlyList<int>? returnedSourceItemIds,
        ICollection<SnapshotProblem> problems)
    {
        // For a Return, a null list and an empty list are both treated as an error.
        if (returnedSourceItemIds is null || returnedSourceItemIds.Count == 0)
        {
            problems.Add(new SnapshotProblem("ReturnedLines",
                "A return must name the sale lines it returns. It needs manual review."));
            return;
        }

        // Only ids greater than zero count as a trace. If every line lacks one, the snapshot
        // predates stable line identity, so the per-id matching below is skipped instead of
        // reporting every id as missing.
        var hasTrace = original.Items?.Any(i => i.SourceTransactionItemId is > 0) == true;
        if (!hasTrace)
        {
            problems.Add(new SnapshotProblem("OriginalItems.SourceTransactionItemId",
                "The coupon being corrected was frozen before its lines carried a stable identity, " +
                "so the returned lines cannot be matched to it. This return needs manual review; " +
                "the matching must not be guessed from names, positions or prices."));
            return;
        }

        // Each id is checked on its own. If the same id is listed twice it is reported twice, or
        // it passes twice when it matches exactly one line.
        foreach (var id in returnedSourceItemIds)
        {
            var matches = original.Items.Count(i => i.SourceTransactionItemId == id);
            if (matches == 1) continue;

            problems.Add(new SnapshotProblem("ReturnedLines", matches == 0
                ? $"Returned line {id.ToString(CultureInfo.InvariantCulture)} does not appear in the corrected coupon's sealed snapshot. The return needs manual review."
                : $"Returned line {id.ToString(CultureInfo.InvariantCulture)} matches {matches.ToString(CultureInfo.InvariantCulture)} lines of the corrected coupon's " +
                  "sealed snapshot, so the match is ambiguous. The return needs manual review."));
        }
    }

    /// <summary>
    /// The single original line a returned line refers to, or <c>null</c> when it cannot be
    /// identified unambiguously.
    ///
    /// Identity is <c>SourceTransactionItemId</c> and nothing else: not the product name, not its
    /// position in the cart, and not its net or tax amount. Two equal lines with different ids are two
    /// different prices, and guessing between them would credit the wrong source coupon.
    /// </summary>
    public static SnapshotItem? LineFor(FiscalReceiptSnapshot original, int sourceTransactionItemId)
    {
        // An id of zero or below never matches, which keeps lines without a trace from matching
        // each other.
        if (original?.Items is null || sourceTransactionItemId <= 0) return null;

        SnapshotItem? found = null;
        foreach (var line in original.Items)
        {
            if (line.SourceTransactionItemId != sourceTransactionItemId) continue;
            // Stops at the second match, so the result is a line only when exactly one line has
            // that id.
            if (found is not null) return null; // ambiguous: two lines claim the same source row
            found = line;
        }
        return found;
    }
}
