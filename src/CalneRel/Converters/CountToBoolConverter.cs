/*
 * Turns a count into a bool for bindings. Only a boxed int above zero gives true; null, zero,
 * negatives and other number types give false.
 */
using System.Globalization;

namespace CalneRel.Converters;

/// <summary>True when the count is above zero.</summary>
public sealed class CountToBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int count && count > 0;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
