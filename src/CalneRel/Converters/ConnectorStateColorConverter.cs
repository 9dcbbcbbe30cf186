/*
 * Maps a connector health state to a display color, preferring colors from the current
 * application's resource dictionary and falling back to fixed values when a key is missing or
 * holds something other than a Color. Values that are not states, and unlisted states, get
 * OnSurfaceVariant or gray. Converting back is not supported.
 */
using Microsoft.Maui.Controls;
using CalneRel.Services.Connector;

namespace CalneRel.Converters;

public sealed class ConnectorStateColorConverter : IValueConverter
{
    /// <summary>
    /// Amber and Orange are fixed colors that skip the theme lookup; Failed and Conflict share
    /// Orange.
    /// </summary>
    private static readonly Color Amber = Color.FromArgb("#FBBF24");
    private static readonly Color Orange = Color.FromArgb("#FB923C");

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is ConnectorHealthState state
            ? state switch
            {
                ConnectorHealthState.Completed => Theme("Tertiary", Color.FromArgb("#68dba9")),
                ConnectorHealthState.Processing => Theme("Primary", Color.FromArgb("#d3bbff")),
                ConnectorHealthState.Accepted => Theme("Outline", Color.FromArgb("#958e9e")),
                ConnectorHealthState.Offline => Theme("Secondary", Color.FromArgb("#b4c5ff")),
                ConnectorHealthState.ManualReview => Amber,
                ConnectorHealthState.Failed => Orange,
                ConnectorHealthState.Rejected => Theme("Error", Color.FromArgb("#ffb4ab")),
                ConnectorHealthState.Conflict => Orange,
                _ => Theme("OnSurfaceVariant", Colors.Gray)
            }
            : Theme("OnSurfaceVariant", Colors.Gray);

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Returns the fallback when there is no current application, the key is absent, or its entry
    /// is not a Color.
    /// </summary>
    private static Color Theme(string key, Color fallback)
        => Microsoft.Maui.Controls.Application.Current?.Resources is { } resources &&
           resources.TryGetValue(key, out var value) && value is Color color
            ? color
            : fallback;
}
