/*
 * Defines the kind, severity and type enums for notifications. Kind and severity take implicit
 * values starting at zero.
 */
namespace CalneRel.Services.Notifications;

public enum NotificationKind
{
    Event,
    Condition
}

public enum NotificationSeverity
{
    Info,
    Warning,
    Critical
}

/// <summary>
/// Values are explicit, 0 through 15, so each type keeps its number if members are reordered.
/// </summary>
public enum NotificationType
{
    CouponsAwaitingReconciliation = 0,
    CouponUnconfirmedAtAtk = 1,
    CouponRejectedByAtk = 2,
    OfflineQueuePending = 3,
    CorrectionBlockedByParent = 4,
    TransmissionRepeatedlyFailed = 5,
    CouponNotPrinted = 6,
    PrinterOffline = 7,
    PaperFormTooShort = 8,
    ErpFileRejected = 9,
    ErpCouponFailed = 10,
    LedgerChainBroken = 11,
    BackupCompleted = 12,
    BackupFailed = 13,
    FiscalYearSealed = 14,
    SyncRecovered = 15,
}
