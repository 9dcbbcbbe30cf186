namespace CalneRel.Services.Notifications;

/// <summary>A navigation destination for a notification action.</summary>
/// <param name="RootRoute">
/// The absolute Shell route (<c>"//TransactionsPage"</c>, <c>"//Settings"</c>).
/// </param>
/// <param name="SettingsSection">
/// The Settings section to select after navigating, or <see langword="null"/>
/// when the route lands on the page's own default. Kept off the Shell URI.
/// </param>
public readonly record struct NotificationDestination(string RootRoute, string? SettingsSection = null)
{
    /// <summary>True when the destination can actually open a page.</summary>
    public bool HasRoute => !string.IsNullOrWhiteSpace(RootRoute);
}

/// <summary>
/// Pure NotificationTarget → navigation-destination map for the action
/// controls. Kept apart from <see cref="NotificationPresentation"/> (which renders
/// the control) so the map is unit-testable without UI.
/// </summary>
public static class NotificationTargetRouter
{
    /// <summary>The Settings tab root.</summary>
    public const string SettingsRoot = "//Settings";

    /// <summary>Settings section keys for the Settings destinations.</summary>
    public const string ConnectorSettingsSection = "ConnectorSettingsPage";

    /// <summary>
    /// The backup target opens the preferences/data section. The section key differs from the
    /// target name.
    /// </summary>
    public const string BackupSettingsSection = "PreferencesDataSettingsPage";

    public const string FiscalYearArchivesSection = "FiscalYearArchivesPage";

    /// <summary>
    /// The printer target opens the devices section.
    /// </summary>
    public const string PrinterSettingsSection = "DevicesSettingsPage";

    /// <summary>
    /// The full attribution map: six LOCAL destinations;
    /// <see cref="NotificationTarget.None"/> and unknown values never open one.
    /// </summary>
    public static NotificationDestination DestinationFor(NotificationTarget target) => target switch
    {
        // The Fiscal Confirmation tools page.
        NotificationTarget.FiscalConfirmation => new NotificationDestination("//FiscalLedgerPage"),

        NotificationTarget.Transactions => new NotificationDestination("//TransactionsPage"),

        // Settings > Connector.
        NotificationTarget.ConnectorProblems => new NotificationDestination(SettingsRoot, ConnectorSettingsSection),

        // Settings > Preferences/data (backup).
        NotificationTarget.BackupSettings => new NotificationDestination(SettingsRoot, BackupSettingsSection),

        // Settings > Fiscal year archives.
        NotificationTarget.FiscalYearArchives => new NotificationDestination(SettingsRoot, FiscalYearArchivesSection),

        // Settings > Devices (printer).
        NotificationTarget.PrinterSettings => new NotificationDestination(SettingsRoot, PrinterSettingsSection),

        _ => new NotificationDestination(""),
    };

    /// <summary>Convenience: the root Shell route alone (<see cref="NotificationTarget.None"/>
    /// maps to the empty string — no control shows at all for it).</summary>
    public static string RouteFor(NotificationTarget target) => DestinationFor(target).RootRoute;
}
