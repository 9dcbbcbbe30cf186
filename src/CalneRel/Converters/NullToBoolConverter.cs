/*
 * Reports whether a binding has any value at all. An empty string or a zero still counts as a
 * value; only null gives false.
 */
using System.Globalization;

namespace CalneRel.Converters;

/// <summary>True when there is a value.</summary>
public sealed class NullToBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
