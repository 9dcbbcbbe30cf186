namespace CalneRel.Services.Notifications;

/// <summary>Where acting on a notification sends the user. The center validates the id, never the raw text.</summary>
public enum NotificationTarget
{
    /// <summary>
    /// None means there is nothing to open when the notification is acted on.
    /// </summary>
    None,
    FiscalConfirmation,
    Transactions,
    ConnectorProblems,
    BackupSettings,
    FiscalYearArchives,
    PrinterSettings
}
