using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using CalneRel.Resources.Strings;

namespace CalneRel.Converters;

/// <summary>
/// Binding converter that takes a localized format string (looked up by
/// resource-key name passed as ConverterParameter) and a single argument,
/// returning the formatted result. The template is looked up at convert
/// time so language switches re-paint without rebinding.
/// </summary>
public class LocalizedFormatConverter : IValueConverter
{
    /// <summary>
    /// The template is read at every conversion, so a language change takes effect on the next
    /// repaint.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Without a resource key, the raw value is shown unformatted.
        if (parameter is not string resourceKey || string.IsNullOrEmpty(resourceKey))
            return value?.ToString() ?? string.Empty;

        // The key name comes from the ConverterParameter set in markup.
        var template = AppResources.Get(resourceKey);
        // A template that does not fit the argument falls back to the plain value instead of
        // throwing.
        try { return string.Format(culture, template, value); }
        catch { return value?.ToString() ?? string.Empty; }
    }

    /// <summary>
    /// One-way only; formatted text is not parsed back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
