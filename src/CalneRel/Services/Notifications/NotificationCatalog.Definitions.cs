using CalneRel.Models.Database;

namespace CalneRel.Services.Notifications;

/// <summary>
/// What a notification type is: an event or a condition, its base severity, who may see it
/// (worked out at read time) and where acting on it leads.
/// </summary>
public sealed record NotificationDefinition(
    NotificationKind Kind,
    NotificationSeverity Severity,
    NotificationAudienceKind Audience,
    NotificationTarget Target,
    AppPermission? Permission = null);

/// <summary>
/// The definition of every <see cref="NotificationType"/>. Coupon and queue notices go to whoever
/// may issue coupons; printer, connector, backup, archive and ledger notices go to admins, whose
/// Settings sections they lead to.
/// </summary>
public static class NotificationCatalog
{
    public static NotificationDefinition For(NotificationType type) => type switch
    {
        NotificationType.CouponsAwaitingReconciliation => Coupons(NotificationKind.Condition, NotificationSeverity.Warning, NotificationTarget.FiscalConfirmation),
        NotificationType.CouponUnconfirmedAtAtk => Coupons(NotificationKind.Event, NotificationSeverity.Warning, NotificationTarget.FiscalConfirmation),
        NotificationType.CouponRejectedByAtk => Coupons(NotificationKind.Event, NotificationSeverity.Critical, NotificationTarget.FiscalConfirmation),
        NotificationType.OfflineQueuePending => Coupons(NotificationKind.Condition, NotificationSeverity.Warning, NotificationTarget.FiscalConfirmation),
        NotificationType.CorrectionBlockedByParent => Coupons(NotificationKind.Condition, NotificationSeverity.Warning, NotificationTarget.FiscalConfirmation),
        NotificationType.TransmissionRepeatedlyFailed => Coupons(NotificationKind.Condition, NotificationSeverity.Critical, NotificationTarget.FiscalConfirmation),
        NotificationType.CouponNotPrinted => new(NotificationKind.Event, NotificationSeverity.Warning, NotificationAudienceKind.RequiresPermission, NotificationTarget.Transactions, AppPermission.ReprintCoupons),
        NotificationType.PrinterOffline => Admin(NotificationKind.Condition, NotificationSeverity.Warning, NotificationTarget.PrinterSettings),
        NotificationType.PaperFormTooShort => Admin(NotificationKind.Condition, NotificationSeverity.Warning, NotificationTarget.PrinterSettings),
        NotificationType.ErpFileRejected => Admin(NotificationKind.Event, NotificationSeverity.Warning, NotificationTarget.ConnectorProblems),
        NotificationType.ErpCouponFailed => Admin(NotificationKind.Event, NotificationSeverity.Warning, NotificationTarget.ConnectorProblems),
        NotificationType.LedgerChainBroken => Admin(NotificationKind.Condition, NotificationSeverity.Critical, NotificationTarget.FiscalConfirmation),
        NotificationType.BackupCompleted => Admin(NotificationKind.Event, NotificationSeverity.Info, NotificationTarget.BackupSettings),
        NotificationType.BackupFailed => Admin(NotificationKind.Event, NotificationSeverity.Critical, NotificationTarget.BackupSettings),
        NotificationType.FiscalYearSealed => Admin(NotificationKind.Event, NotificationSeverity.Info, NotificationTarget.FiscalYearArchives),
        NotificationType.SyncRecovered => Coupons(NotificationKind.Event, NotificationSeverity.Info, NotificationTarget.Transactions),
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
    };

    /// <summary>
    /// The type's severity; an offline queue open longer than
    /// <see cref="NotificationThresholds.OfflineQueueCriticalAfter"/> becomes critical.
    /// </summary>
    public static NotificationSeverity SeverityFor(NotificationType type, DateTime? firstObservedUtc, DateTime nowUtc)
    {
        if (type == NotificationType.OfflineQueuePending
            && firstObservedUtc is { } first
            && nowUtc - first >= NotificationThresholds.OfflineQueueCriticalAfter)
            return NotificationSeverity.Critical;
        return For(type).Severity;
    }

    public static bool IsVisibleTo(NotificationType type, User user)
    {
        var def = For(type);
        return def.Audience switch
        {
            NotificationAudienceKind.AllAuthenticated => true,
            NotificationAudienceKind.AdminOnly => RolePolicy.IsAdmin(user),
            _ => def.Permission is { } permission && RolePolicy.Has(user, permission),
        };
    }

    /// <summary>Throws when the type is recorded as the other kind (an event raised as a condition or back).</summary>
    public static void RequireKind(NotificationType type, NotificationKind kind)
    {
        if (For(type).Kind != kind)
            throw new InvalidOperationException($"{type} is a {For(type).Kind} notification, not a {kind}.");
    }

    private static NotificationDefinition Coupons(NotificationKind kind, NotificationSeverity severity, NotificationTarget target) =>
        new(kind, severity, NotificationAudienceKind.RequiresPermission, target, AppPermission.IssueCoupons);

    private static NotificationDefinition Admin(NotificationKind kind, NotificationSeverity severity, NotificationTarget target) =>
        new(kind, severity, NotificationAudienceKind.AdminOnly, target);
}
