namespace CalneRel.Services.Sales;

/// <summary>
/// Per-line vs cart-level discount exclusivity: one discount mode per transaction.
/// Pure so the both-directions rule can be exercised without the MVVM shell or an open register shift.
/// </summary>
public static class PosDiscountMode
{
    /// <summary>A line may keep (or gain) a per-item discount only when no cart-level one is active.</summary>
    public static bool CanAddPerItem(bool cartLevelActive) => !cartLevelActive;

    /// <summary>The cart level may be chosen only when no line carries a per-item discount.</summary>
    public static bool CanSetCartLevel(bool anyPerItemActive) => !anyPerItemActive;
}
