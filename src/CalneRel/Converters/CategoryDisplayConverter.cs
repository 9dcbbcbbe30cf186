using System.Globalization;
using CalneRel.Resources.Strings;

namespace CalneRel.Converters;

/// <summary>
/// Generated/marker categories get a localized label, as in ProductViewModel's category filter;
/// any other category shows as stored.
/// </summary>
public sealed class CategoryDisplayConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => (value as string ?? string.Empty).Trim() switch
        {
            "Auto-Created" => AppResources.CategoryAutoCreated,
            "TELRADOR Product" => AppResources.CategoryTelradorProduct,
            var other => other
        };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
