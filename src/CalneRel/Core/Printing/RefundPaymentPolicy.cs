namespace CalneRel.Core.Printing;

/// <summary>
/// Validation and balancing rules for a refund split across payment methods,
/// kept free of storage and the UI so they can be checked on their own.
///
/// Amounts are compared in cents; Cents rounds through decimal, away from zero.
/// </summary>
public static class RefundPaymentPolicy
{
    /// <summary>
    /// Example: 0.005 becomes 0.01 and -0.005 becomes -0.01.
    /// </summary>
    private static decimal Cents(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// True when the method is one a refund may be recorded against. This is the
    /// one allowlist every refund line is validated against.
    /// </summary>
    public static bool IsAllowedMethod(string? method) =>
        !string.IsNullOrWhiteSpace(method) && AllowedMethods.Contains(method.Trim());

    /// <summary>True when every supplied line names an allowed method.</summary>
    public static bool AllMethodsAllowed(IReadOnlyCollection<(string Method, decimal Amount)>? lines) =>
        lines is { Count: > 0 } && lines.All(l => IsAllowedMethod(l.Method));

    /// <summary>True when the lines account for exactly the magnitude of the return.</summary>
    public static bool IsValid(decimal totalReturn, IReadOnlyCollection<decimal>? lineAmounts)
    {
        // Each line is rounded to cents before summing, so 0.004 counts as zero and fails the
        // positive check.
        if (totalReturn <= 0m || lineAmounts is not { Count: > 0 }) return false;
        if (!lineAmounts.All(a => Cents(a) > 0m)) return false;
        return lineAmounts.Sum(Cents) == Cents(totalReturn);
    }

    /// <summary>True when every line is a strictly positive amount.</summary>
    public static bool HasPositiveShape(IReadOnlyCollection<(string Method, decimal Amount)>? lines) =>
        lines is { Count: > 0 } && lines.All(l => Cents(l.Amount) > 0m);

    /// <summary>
    /// True when the magnitudes of the lines sum to <paramref name="refundGross"/>
    /// within <paramref name="tolerance"/>, all compared in cents.
    /// </summary>
    public static bool IsTotalSensible(
        IReadOnlyCollection<(string Method, decimal Amount)>? lines, decimal refundGross,
        decimal tolerance)
    {
        if (refundGross <= 0m || lines is not { Count: > 0 }) return false;
        // Signs are ignored on both sides, so lines entered as negatives still balance against a
        // positive gross.
        return Math.Abs(lines.Sum(l => Cents(Math.Abs(l.Amount))) - Cents(refundGross)) <= Cents(Math.Abs(tolerance));
    }

    /// <summary>
    /// The single line a refund opens with: the whole total on one method, Cash
    /// unless another is given.
    /// </summary>
    public static IReadOnlyList<(string Method, decimal Amount)> DefaultLines(
        decimal totalReturn, string cashMethod = "Cash") =>
        new[] { (cashMethod, totalReturn) };

    /// <summary>
    /// Case-insensitive, and callers trim first, so " card " is accepted.
    /// </summary>
    private static readonly HashSet<string> AllowedMethods = new(StringComparer.OrdinalIgnoreCase)
        { "Cash", "Card", "Credit Card", "Debit Card", "Voucher", "Cheque", "Check",
          "Cryptocurrency", "Crypto", "Other" };

    /// <summary>
    /// Used only when the caller supplies no allowed list of its own.
    /// </summary>
    private static readonly string[] DefaultAllowedOrder = { "Cash", "Card", "Cheque", "Voucher", "Other" };

    /// <summary>
    /// The method the next refund line goes to: Card when it is allowed and not yet
    /// used, otherwise the first allowed method not yet used, and Card when all are.
    /// </summary>
    public static string NextRefundMethod(IEnumerable<string> used, IReadOnlyList<string>? allowed = null)
    {
        var order = allowed is { Count: > 0 } ? allowed : DefaultAllowedOrder;
        // Null entries become empty strings so trimming cannot throw.
        var used0 = new HashSet<string>(used?.Select(m => (m ?? "").Trim()) ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Card takes priority over list order, but only when the order contains it.
        if (!used0.Contains("Card") && order.Any(m => string.Equals(m, "Card", StringComparison.OrdinalIgnoreCase))) return "Card";
        foreach (var method in order)
            if (!used0.Contains(method)) return method;
        // Returned even when Card is already used, so a line may repeat a method.
        return "Card";
    }

    /// <summary>
    /// True when the refund still has headroom to address — either an unaddressed
    /// remainder, or a single line big enough (>= 0.02) to halve into two lines of at
    /// least 0.01 each.
    /// </summary>
    public static bool CanAddOrSplitRefund(IReadOnlyList<(string Method, decimal Amount)>? lines, decimal totalReturn)
    {
        // The sign of the total is ignored; a zero total leaves nothing to add or split.
        var t = Cents(Math.Abs(totalReturn));
        if (t <= 0m) return false;
        var amounts = (lines ?? Array.Empty<(string, decimal)>()).Select(l => Cents(Math.Abs(l.Amount))).ToList();
        // A remainder of zero or below (lines covering or exceeding the total) falls through to
        // the split test.
        var remainder = Cents(t - amounts.Sum());
        if (remainder > 0m) return true;
        return amounts.Count > 0 && amounts.Max() >= 0.02m;
    }

    /// <summary>
    /// Adds to / splits a split refund back toward <paramref name="totalReturn"/>:
    /// <list type="bullet">
    /// <item>If the lines cover less than the total, add the remainder as a new line on
    ///   the next refund method.</item>
    /// <item>If the lines cover the whole total, split the largest line in two, the
    ///   new half going to the next refund method.</item>
    /// <item>If the largest line is too small to split at one cent per half, return the
    ///   lines unchanged — never produce a 0.00 line.</item>
    /// </list>
    /// Every value is rounded to cents, and a line without a method is taken as Cash.
    /// </summary>
    public static IReadOnlyList<(string Method, decimal Amount)> AddOrSplitRefund(
        IReadOnlyList<(string Method, decimal Amount)>? lines, decimal totalReturn,
        IReadOnlyList<string>? allowed = null)
    {
        // Normalises every line to a trimmed method and a positive cent amount before any
        // arithmetic.
        var result = (lines ?? Array.Empty<(string, decimal)>())
            .Select(l => (Method: string.IsNullOrWhiteSpace(l.Method) ? "Cash" : l.Method.Trim(),
                          Amount: Cents(Math.Abs(l.Amount))))
            .ToList();
        var t = Cents(Math.Abs(totalReturn));
        if (t <= 0m) return result;
        // Despite its name, this holds the uncovered remainder; it is added only when positive.
        var used = Cents(t - result.Sum(l => l.Amount));
        if (used > 0m)
        {
            result.Add((NextRefundMethod(result.Select(l => l.Method), allowed), used));
            return result;
        }
        if (result.Count == 0) return result;
        // Fully covered: split the largest line in two, at least 0.01 per half.
        var big = 0;
        // The first of equal largest lines is the one split.
        for (var i = 1; i < result.Count; i++)
            if (result[i].Amount > result[big].Amount) big = i;
        var a = result[big].Amount;
        if (a < 0.02m) return result;
        // The new half is floored to the cent, so the odd cent stays on the original line: 0.05
        // gives a new 0.02 and leaves 0.03.
        var part = Math.Floor(a * 100m / 2m) / 100m;
        var rest = Cents(a - part);
        if (part <= 0m || rest <= 0m) return result;
        result[big] = (result[big].Method, rest);
        // Chosen after the largest line is updated, so its method already counts as used.
        result.Add((NextRefundMethod(result.Select(l => l.Method), allowed), part));
        return result;
    }

    /// <summary>
    /// The refund lines as return-coupon rows: each amount negated.
    /// </summary>
    public static IReadOnlyList<(string Method, decimal Amount)> ToReturnCouponLines(
        IEnumerable<(string Method, decimal Amount)>? refundLines) =>
        (refundLines ?? Enumerable.Empty<(string Method, decimal Amount)>())
            .Select(l => (l.Method, -Math.Abs(l.Amount))).ToList();

    /// <summary>
    /// The method that stands in for a whole refund: the line with the largest share,
    /// or <paramref name="fallback"/> when there are no lines.
    /// </summary>
    public static string PrimaryMethod(IReadOnlyList<(string Method, decimal Amount)>? refundLines, string fallback = "Cash") =>
        refundLines is not { Count: > 0 } ? fallback
            : refundLines.OrderByDescending(l => Math.Abs(l.Amount)).First().Method;

    /// <summary>
    /// Scales the lines pro rata so they sum EXACTLY to the target, each rounded to
    /// cents, with the rounding remainder placed on the largest line. With no lines,
    /// or no amount to share, the whole target goes on a single line.
    /// </summary>
    public static IReadOnlyList<(string Method, decimal Amount)> AnchorToTotal(
        IReadOnlyList<(string Method, decimal Amount)>? lines, decimal target)
    {
        var t = Cents(Math.Abs(target));
        if (lines is null || lines.Count == 0) return new[] { ("Cash", t) };
        // Shares are taken from magnitudes, so the signs of the input do not matter.
        var raw = lines.Select(l => Math.Abs(l.Amount)).ToList();
        var sum = raw.Sum();
        // With nothing to share, the whole target goes on the first line's method.
        if (sum <= 0m) return new[] { (lines[0].Method ?? "Cash", t) };

        var result = new List<(string Method, decimal Amount)>(lines.Count);
        decimal accounted = 0m;
        for (var i = 0; i < lines.Count; i++)
        {
            // Example: lines 1 and 2 with target 1.00 give 0.33 and 0.67, which already sum
            // exactly.
            var part = Cents(raw[i] / sum * t);
            result.Add((lines[i].Method, part));
            accounted += part;
        }

        // Absorb the rounding remainder into the largest of the proportional shares.
        AbsorbDelta(result, t - accounted);

        // Drop lines that are not positive and absorb again, so the sum stays exactly
        // the target; with nothing positive left the whole target goes on one line.
        var kept = result.Where(l => l.Amount > 0m).ToList();
        // If no line stays positive, the first line's method takes the whole target.
        if (kept.Count == 0) return new[] { (lines[0].Method ?? "Cash", t) };
        // Dropping lines changes the sum, so the remainder is absorbed again onto the largest kept
        // line.
        AbsorbDelta(kept, t - kept.Sum(l => l.Amount));
        return kept;
    }

    /// <summary>
    /// Adds <paramref name="delta"/> to the largest line.
    /// </summary>
    private static void AbsorbDelta(List<(string Method, decimal Amount)> lines, decimal delta)
    {
        // The first of equal largest lines takes the whole delta, which may be negative.
        if (delta == 0m || lines.Count == 0) return;
        var big = 0;
        for (var i = 1; i < lines.Count; i++)
            if (lines[i].Amount > lines[big].Amount) big = i;
        lines[big] = (lines[big].Method, lines[big].Amount + delta);
    }
}
