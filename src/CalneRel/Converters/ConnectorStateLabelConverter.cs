/*
 * Turns a connector health state into its localized AppResources label for display; any value that
 * is not a state, or a state outside the listed ones, shows an em dash. Converting back is not
 * supported.
 */
using System.Globalization;
using Microsoft.Maui.Controls;
using CalneRel.Resources.Strings;
using CalneRel.Services.Connector;

namespace CalneRel.Converters;

public sealed class ConnectorStateLabelConverter : IValueConverter
{
    /// <summary>
    /// Each call reads the AppResources property afresh instead of caching the label.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is ConnectorHealthState state
            ? state switch
            {
                ConnectorHealthState.Accepted => AppResources.ConnectorStateAccepted,
                ConnectorHealthState.Processing => AppResources.ConnectorStateProcessing,
                ConnectorHealthState.Completed => AppResources.ConnectorStateCompleted,
                ConnectorHealthState.Offline => AppResources.ConnectorStatOffline,
                ConnectorHealthState.ManualReview => AppResources.ConnectorStatReview,
                ConnectorHealthState.Rejected => AppResources.ConnectorStateRejected,
                ConnectorHealthState.Failed => AppResources.ConnectorStateFailed,
                ConnectorHealthState.Conflict => AppResources.ConnectorStateConflict,
                _ => "—"
            }
            : "—";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
