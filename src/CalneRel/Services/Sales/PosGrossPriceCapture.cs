namespace CalneRel.Services.Sales;

/// <summary>
/// The held cart's per-line effective gross unit prices — the numbers the cashier saw and was
/// charged.
/// </summary>
public static class PosGrossPriceCapture
{
    /// <summary>
    /// One entry per cart line in cart order; lines without a product yield null so indexes stay
    /// aligned.
    /// </summary>
    public static IReadOnlyList<decimal?> FromCart(IEnumerable<ViewModels.CartItem> cart)
        => (cart ?? Enumerable.Empty<ViewModels.CartItem>())
            .Select(GrossUnitPriceOf).ToList();

    private static decimal? GrossUnitPriceOf(ViewModels.CartItem line)
    {
        // Same effective gross price the cart row displayed/charged.
        if (line?.Product == null) return null;
        var captured = line.GrossUnitPriceOverride;
        // A zero override counts as unset and falls back to the catalog gross price.
        return captured is { } v && v != 0m ? v : line.Product.PriceWithVat;
    }
}
