/*
 * Translates a transaction Status saved as plain text into the app's display language.
 */
using System.Globalization;
using CalneRel.Resources.Strings;

namespace CalneRel.Converters;

/// <summary>The localized label of a stored transaction Status; an unknown status shows as stored.</summary>
public sealed class TransactionStatusDisplayConverter : IValueConverter
{
    /// <summary>
    /// The ten known statuses are matched by exact, case-sensitive text, so "completed" is not
    /// translated. Unmatched strings show as stored, and null or a non-string value shows as empty.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => (value as string) switch
        {
            "Pending" => AppResources.TxnStatusPending,
            "Completed" => AppResources.TxnStatusCompleted,
            "Fiscalized" => AppResources.TxnStatusFiscalized,
            "Printed" => AppResources.TxnStatusPrinted,
            "Failed" => AppResources.TxnStatusFailed,
            "Draft" => AppResources.TxnStatusDraft,
            "Incomplete" => AppResources.TxnStatusIncomplete,
            "Cancelled" => AppResources.TxnStatusCancelled,
            "Refunded" => AppResources.TxnStatusRefunded,
            "PartiallyRefunded" => AppResources.TxnStatusPartiallyRefunded,
            var other => other ?? string.Empty
        };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
