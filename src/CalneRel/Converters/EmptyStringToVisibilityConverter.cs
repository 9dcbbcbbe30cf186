using System.Globalization;

namespace CalneRel.Converters;

/// <summary>For IsVisible: an empty or null text hides the element.</summary>
public sealed class EmptyStringToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => !string.IsNullOrEmpty(value as string);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
