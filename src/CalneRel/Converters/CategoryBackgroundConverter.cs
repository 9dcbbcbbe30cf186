using System.Globalization;

namespace CalneRel.Converters;

/// <summary>
/// A category chip's tint: the same name always gets the same colour; no category is transparent.
/// </summary>
public sealed class CategoryBackgroundConverter : IValueConverter
{
    private static readonly Color[] Tints =
    {
        Color.FromArgb("#3310B981"), Color.FromArgb("#333B82F6"), Color.FromArgb("#33F59E0B"),
        Color.FromArgb("#338B5CF6"), Color.FromArgb("#33EC4899"), Color.FromArgb("#3314B8A6"),
    };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var category = (value as string ?? string.Empty).Trim();
        // A character sum rather than GetHashCode, which differs between runs.
        return category.Length == 0 ? Colors.Transparent : Tints[category.Sum(c => c) % Tints.Length];
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
