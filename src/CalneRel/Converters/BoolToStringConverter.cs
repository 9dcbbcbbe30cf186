using System.Globalization;

namespace CalneRel.Converters;

/// <summary>
/// Picks one of two texts given as the parameter "true text|false text", e.g. "Aktiv|Joaktiv".
/// </summary>
public sealed class BoolToStringConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not bool flag || parameter is not string texts)
            return value?.ToString() ?? string.Empty;
        var parts = texts.Split('|');
        return flag ? parts[0] : parts.Length > 1 ? parts[1] : string.Empty;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
