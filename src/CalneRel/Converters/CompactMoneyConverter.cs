/*
 * Formats a numeric binding value as a short euro amount for display, abbreviating large
 * magnitudes with B, M or K suffixes; converting back is not supported.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;


namespace CalneRel.Converters;

public class CompactMoneyConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        decimal amount;
        // Null becomes zero, and a value that cannot be converted is shown as its own text instead
        // of throwing.
        try { amount = System.Convert.ToDecimal(value ?? 0m, CultureInfo.InvariantCulture); }
        catch { return value?.ToString() ?? "0.00 €"; }

        var inv = CultureInfo.InvariantCulture;
        var abs = Math.Abs(amount);

        // The thresholds test the absolute value so negative amounts are abbreviated too, while
        // the sign stays in the divided amount: -2500000 gives -2.5M, 12345 gives 12.3K, and
        // 9876.5 gives 9,876.50.
        string core = abs >= 1_000_000_000m
            ? (amount / 1_000_000_000m).ToString("0.##", inv) + "B"
            : abs >= 1_000_000m
                ? (amount / 1_000_000m).ToString("0.##", inv) + "M"
                : abs >= 10_000m
                    ? (amount / 1_000m).ToString("0.#", inv) + "K"
                    : amount.ToString("N2", inv);

        return core + " €";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
