namespace CalneRel.Services.Sales;

/// <summary>
/// POS payment decisions: the "amounts vs Total in cents" arithmetic that gates card/mobile
/// payments, remaining/overpaid amounts, and the change-due rule. All amounts are gross.
///
/// Deliberately pure (no Payments collection, no page state): callers feed plain decimals here,
/// so the policy stays unit-testable without register/shift/MVVM overhead.
/// </summary>
public static class PosPaymentPolicy
{
    /// <summary>
    /// Midpoint goes away from zero, so 0.005 becomes 0.01, matching till rounding.
    /// </summary>
    private static decimal Cents(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>Cents-exact amount paid across all payment lines.</summary>
    public static decimal PaidCents(IEnumerable<decimal> amounts)
        => (amounts ?? Enumerable.Empty<decimal>()).Sum(Cents);

    /// <summary>Cents-exact amount still due (0 once paid in full).</summary>
    public static decimal Remaining(decimal total, IEnumerable<decimal> amounts)
        => Math.Max(0m, Cents(total) - PaidCents(amounts));

    /// <summary>Cents-exact overpayment (0 unless paid amount exceeds Total).</summary>
    public static decimal Overpay(decimal total, IEnumerable<decimal> amounts)
        => Math.Max(0m, PaidCents(amounts) - Cents(total));

    /// <summary>
    /// A card/mobile payment is allowed only when every amount is positive and their sum equals
    /// Total in cents.
    /// </summary>
    public static bool IsBalanced(decimal total, IReadOnlyCollection<decimal> amounts)
        => total > 0m
           && amounts is { Count: > 0 }
           && amounts.All(a => a > 0m)
           && PaidCents(amounts) == Cents(total);

    /// <summary>Change due for a cash tender: received − total, floored at 0; both cents-rounded.</summary>
    public static decimal Change(decimal cashReceived, decimal total)
        => Math.Max(0m, Cents(cashReceived) - Cents(total));
}
