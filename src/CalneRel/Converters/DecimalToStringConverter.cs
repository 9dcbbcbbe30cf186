using System.Globalization;

namespace CalneRel.Converters;

/// <summary>An amount with two decimals in the display culture; anything else shows as its own text.</summary>
public sealed class DecimalToStringConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is decimal amount ? amount.ToString("0.00", culture) : value?.ToString() ?? string.Empty;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
