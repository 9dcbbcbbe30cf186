using CalneRel.Resources.Strings;

namespace CalneRel.Services.Notifications;

/// <summary>
/// The presentation map for a notification <em>type</em>, kept apart from the mechanism:
/// the Fluent glyph the row renders, the target's action label, and the
/// local time line under <c>DD/MM/YYYY, HH:mm</c>.
/// </summary>
public static class NotificationPresentation
{
    public static string Glyph(NotificationType type) => type switch
    {
        NotificationType.CouponNotPrinted => "\uEF6E",
        NotificationType.CouponRejectedByAtk => "\uEF6E",
        NotificationType.PrinterOffline => "\uE8AD",
        NotificationType.PaperFormTooShort => "\uE8AD",
        NotificationType.ErpFileRejected => "\uE873",
        NotificationType.ErpCouponFailed => "\uE873",
        NotificationType.OfflineQueuePending => "\uE627",
        NotificationType.SyncRecovered => "\uE627",
        NotificationType.CouponsAwaitingReconciliation => "\uE8B0",
        NotificationType.CouponUnconfirmedAtAtk => "\uE8B0",
        NotificationType.CorrectionBlockedByParent => "\uE8B0",
        NotificationType.TransmissionRepeatedlyFailed => "\uE627",
        NotificationType.LedgerChainBroken => "\uF8B6",
        NotificationType.BackupCompleted => "\uF0BE",
        NotificationType.BackupFailed => "\uF083",
        NotificationType.FiscalYearSealed => "\uE2C8",
        _ => "\uE88E",
    };

    /// <summary>
    /// The action control's label (same resx reuse as
    /// <see cref="NotificationTargetRouter"/>). <see cref="NotificationTarget.None"/>
    /// is <em>no</em> control at all — the empty-string sentinel the view binds on.
    /// </summary>
    public static string ActionLabel(NotificationTarget target) => target switch
    {
        NotificationTarget.FiscalConfirmation => AppResources.NotifActionFiscalConfirmation,
        NotificationTarget.Transactions => AppResources.NotifActionTransactions,
        NotificationTarget.ConnectorProblems => AppResources.NotifActionConnectorProblems,
        NotificationTarget.BackupSettings => AppResources.NotifActionBackupSettings,
        NotificationTarget.FiscalYearArchives => AppResources.NotifActionFiscalYearArchives,
        NotificationTarget.PrinterSettings => AppResources.NotifActionPrinterSettings,
        _ => "",
    };

    /// <summary>
    /// The muted time line: the local day heading (today / yesterday / the date)
    /// followed by the local <c>HH:mm</c>. <paramref name="storedUtc"/> is stored
    /// as UTC and shown in local time.
    /// </summary>
    public static string Stamp(DateTime storedUtc, DateTime nowLocal)
    {
        // The stored value's Kind is forced to UTC, because a column read back as Unspecified
        // would otherwise convert wrongly or not at all.
        var local = DateTime.SpecifyKind(storedUtc, DateTimeKind.Utc).ToLocalTime();
        var day = DayHeading(local, nowLocal);
        // For example, 13:05 UTC shown in UTC+1 on the day before nowLocal gives the yesterday
        // text followed by ", 14:05".
        var hhmm = local.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        return $"{day}, {hhmm}";
    }

    /// <summary>Calendar day header for a local instant.</summary>
    public static string DayHeading(DateTime local, DateTime nowLocal)
    {
        var day = local.Date;
        if (day == nowLocal.Date) return AppResources.NotificationsToday;
        // Only the day immediately before counts as yesterday. Two days back falls through to the
        // dd/MM/yyyy date.
        if (day == nowLocal.Date.AddDays(-1)) return AppResources.NotificationsYesterday;
        // The "/" in the format is the culture's date separator, so some cultures show dots or
        // dashes instead.
        return day.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture);
    }

    public static DateTime LocalDay(DateTime storedUtc) =>
        DateTime.SpecifyKind(storedUtc, DateTimeKind.Utc).ToLocalTime().Date;
}
