/*
 * Turns a stored AppNotification row into a localized title and body. Render parses the row's Type
 * into a NotificationType and looks up the title and body format resources. It reads ArgsJson into
 * a flat, case-insensitive string map, then builds positional format values for that type: counts
 * come from ObservedCount and other values from named JSON keys. Every failure along the way still
 * returns a usable title and leaves the body empty. NotificationThresholds holds shared limits;
 * TransmissionFailureProbe reads the retry-count limit.
 */
using System.Globalization;
using System.Text.Json;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;

namespace CalneRel.Services.Notifications;

public static class NotificationTextRenderer
{
    public static NotificationText Render(AppNotification row)
    {
        // A null row or an unparseable Type gives the unknown title with no body. A numeric string
        // that parses to an undefined value passes here but lands in the default arms below.
        if (row == null)
            return new NotificationText(AppResources.NotifUnknownTitle, "");

        if (!Enum.TryParse<NotificationType>(row.Type, out var type))
            return new NotificationText(AppResources.NotifUnknownTitle, "");

        string title = TitleFor(type);
        string fmt = BodyFormatFor(type);
        // Types whose body format is empty get a title-only notification.
        if (string.IsNullOrEmpty(fmt))
            return new NotificationText(title, "");

        var args = ParseArgs(row.ArgsJson);
        // Condition rows carry their count in ObservedCount, so they are formatted even with empty
        // args. Event rows with missing or unparseable ArgsJson get no body. Example: an
        // OfflineQueuePending condition with null ArgsJson still renders its body with
        // ObservedCount.
        bool isCondition = row.Kind == "Condition";
        if (args.Count == 0 && !isCondition)
            return new NotificationText(title, "");

        // A FormatException, for example a resource with "{1}" when only one value is supplied,
        // drops the body but keeps the title.
        try
        {
            object[] values = ArgumentsFor(type, args, row);
            return new NotificationText(title, string.Format(CultureInfo.CurrentCulture, fmt, values));
        }
        catch (FormatException)
        {
            return new NotificationText(title, "");
        }
    }

    /// <summary>
    /// Only top-level properties of a JSON object are kept. Non-string values become their raw JSON
    /// text, so 2024 becomes "2024". A repeated name keeps the last value. Invalid JSON or a
    /// non-object root yields an empty map.
    /// </summary>
    private static Dictionary<string, string> ParseArgs(string? json)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return d;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return d;
            foreach (var p in doc.RootElement.EnumerateObject()) d[p.Name] = p.Value.ToString();
        }
        catch (JsonException)
        {
        }
        return d;
    }

    /// <summary>
    /// The array order must match the placeholder indices in the type's body resource. Types with
    /// no placeholders get an empty array.
    /// </summary>
    private static object[] ArgumentsFor(NotificationType type, Dictionary<string, string> a, AppNotification row)
    {
        switch (type)
        {
            case NotificationType.CouponsAwaitingReconciliation: return new object[] { row.ObservedCount };
            case NotificationType.OfflineQueuePending: return new object[] { row.ObservedCount };
            case NotificationType.CorrectionBlockedByParent: return new object[] { row.ObservedCount };
            case NotificationType.TransmissionRepeatedlyFailed: return new object[] { row.ObservedCount };
            case NotificationType.LedgerChainBroken: return System.Array.Empty<object>();

            case NotificationType.CouponRejectedByAtk: return new object[] { Get(a, "coupon"), Get(a, "reason") };
            case NotificationType.CouponUnconfirmedAtAtk: return new object[] { Get(a, "coupon") };
            case NotificationType.CouponNotPrinted: return new object[] { Get(a, "coupon") };
            case NotificationType.PrinterOffline: return System.Array.Empty<object>();
            case NotificationType.PaperFormTooShort: return System.Array.Empty<object>();

            case NotificationType.ErpFileRejected: return new object[] { Get(a, "file"), Get(a, "reason") };
            case NotificationType.ErpCouponFailed: return new object[] { Get(a, "file"), Get(a, "reason") };

            case NotificationType.BackupCompleted: return System.Array.Empty<object>();
            case NotificationType.BackupFailed: return new object[] { Get(a, "reason") };

            case NotificationType.FiscalYearSealed: return new object[] { Get(a, "year") };
            case NotificationType.SyncRecovered: return new object[] { Get(a, "transmitted") };

            default: return System.Array.Empty<object>();
        }
    }

    /// <summary>
    /// A missing key gives "", so formatting still succeeds and shows a blank in that slot.
    /// </summary>
    private static string Get(Dictionary<string, string> a, string key) =>
        a.TryGetValue(key, out string? v) ? v : "";

    /// <summary>
    /// TitleFor, BodyFormatFor and ArgumentsFor each switch over the same types. A type missing
    /// from any of them falls to that method's default arm.
    /// </summary>
    private static string TitleFor(NotificationType type) => type switch
    {
        NotificationType.CouponsAwaitingReconciliation => AppResources.NotifCouponsAwaitingReconciliationTitle,
        NotificationType.CouponUnconfirmedAtAtk => AppResources.NotifCouponUnconfirmedAtAtkTitle,
        NotificationType.CouponRejectedByAtk => AppResources.NotifCouponRejectedByAtkTitle,
        NotificationType.OfflineQueuePending => AppResources.NotifOfflineQueuePendingTitle,
        NotificationType.CorrectionBlockedByParent => AppResources.NotifCorrectionBlockedByParentTitle,
        NotificationType.TransmissionRepeatedlyFailed => AppResources.NotifTransmissionRepeatedlyFailedTitle,
        NotificationType.CouponNotPrinted => AppResources.NotifCouponNotPrintedTitle,
        NotificationType.PrinterOffline => AppResources.NotifPrinterOfflineTitle,
        NotificationType.PaperFormTooShort => AppResources.NotifPaperFormTooShortTitle,
        NotificationType.ErpFileRejected => AppResources.NotifErpFileRejectedTitle,
        NotificationType.ErpCouponFailed => AppResources.NotifErpCouponFailedTitle,
        NotificationType.LedgerChainBroken => AppResources.NotifLedgerChainBrokenTitle,
        NotificationType.BackupCompleted => AppResources.NotifBackupCompletedTitle,
        NotificationType.BackupFailed => AppResources.NotifBackupFailedTitle,
        NotificationType.FiscalYearSealed => AppResources.NotifFiscalYearSealedTitle,
        NotificationType.SyncRecovered => AppResources.NotifSyncRecoveredTitle,
        _ => AppResources.NotifUnknownTitle,
    };

    private static string BodyFormatFor(NotificationType type) => type switch
    {
        NotificationType.CouponsAwaitingReconciliation => AppResources.NotifCouponsAwaitingReconciliationBody,
        NotificationType.CouponUnconfirmedAtAtk => AppResources.NotifCouponUnconfirmedAtAtkBody,
        NotificationType.CouponRejectedByAtk => AppResources.NotifCouponRejectedByAtkBody,
        NotificationType.OfflineQueuePending => AppResources.NotifOfflineQueuePendingBody,
        NotificationType.CorrectionBlockedByParent => AppResources.NotifCorrectionBlockedByParentBody,
        NotificationType.TransmissionRepeatedlyFailed => AppResources.NotifTransmissionRepeatedlyFailedBody,
        NotificationType.CouponNotPrinted => AppResources.NotifCouponNotPrintedBody,
        NotificationType.PrinterOffline => AppResources.NotifPrinterOfflineBody,
        NotificationType.PaperFormTooShort => AppResources.NotifPaperFormTooShortBody,
        NotificationType.ErpFileRejected => AppResources.NotifErpFileRejectedBody,
        NotificationType.ErpCouponFailed => AppResources.NotifErpCouponFailedBody,
        NotificationType.LedgerChainBroken => AppResources.NotifLedgerChainBrokenBody,
        NotificationType.BackupCompleted => AppResources.NotifBackupCompletedBody,
        NotificationType.BackupFailed => AppResources.NotifBackupFailedBody,
        NotificationType.FiscalYearSealed => AppResources.NotifFiscalYearSealedBody,
        NotificationType.SyncRecovered => AppResources.NotifSyncRecoveredBody,
        _ => "",
    };
}

public static class NotificationThresholds
{
    /// <summary>
    /// TransmissionFailureProbe counts a coupon once its SyncRetryCount reaches this value.
    /// </summary>
    public const int TransmissionFailureAttempts = 3;
    public static readonly TimeSpan OfflineQueueCriticalAfter = TimeSpan.FromHours(4);
    public const int BadgeWindowDays = 30;
    public const int RetentionDays = 90;
    public const int RetentionRows = 500;
    public const int BadgeDisplayMax = 99;
}
