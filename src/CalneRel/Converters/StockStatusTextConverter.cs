using System.Globalization;

namespace CalneRel.Converters;

/// <summary>
/// Like BoolToStringConverter, the texts come as the parameter "in stock|out of stock"; a quantity
/// above zero picks the first.
/// </summary>
public sealed class StockStatusTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var inStock = value is IConvertible quantity && quantity.ToDecimal(CultureInfo.InvariantCulture) > 0;
        var parts = (parameter as string ?? string.Empty).Split('|');
        return inStock ? parts[0] : parts.Length > 1 ? parts[1] : string.Empty;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
