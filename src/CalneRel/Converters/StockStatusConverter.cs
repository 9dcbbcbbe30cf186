using System.Globalization;

namespace CalneRel.Converters;

/// <summary>Green for a quantity in stock, red for none (or no quantity).</summary>
public sealed class StockStatusConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is IConvertible quantity && quantity.ToDecimal(CultureInfo.InvariantCulture) > 0
            ? Color.FromArgb("#10B981")
            : Color.FromArgb("#EF4444");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
