using System.Globalization;
using CalneRel.Resources.Strings;

namespace CalneRel.Converters;

/// <summary>
/// Localized payment labels — console, history, details, and reports must not echo English keys.
/// </summary>
public static class PaymentMethodLabel
{
    /// <summary>
    /// Null or blank counts as cash; unknown methods show their raw text unchanged.
    /// </summary>
    public static string For(string? method) => (method ?? "").Trim().ToLowerInvariant() switch
    {
        "cash" or "" => AppResources.PosCash,
        "card" or "creditcard" => AppResources.PosCard,
        "cheque" => AppResources.PosCheque,
        "voucher" => AppResources.PosVoucher,
        "cryptocurrency" => AppResources.PosCryptocurrency,
        "other" => (AppResources.PosOtherPayment ?? "").TrimEnd('.', '…', ' '),
        _ => method
    };

    /// <summary>Two-decimal amount with the euro sign, in the current culture.</summary>
    public static string Money(decimal amount) =>
        string.Format(CultureInfo.CurrentCulture, "{0:0.00} €", amount);
}
