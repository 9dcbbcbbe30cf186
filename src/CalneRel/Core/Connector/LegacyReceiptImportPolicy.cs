namespace CalneRel.Core.Connector;

/// <summary>
/// Pure policy deciding whether the import of historical receipts from earlier
/// native Windows data is enabled.
/// </summary>
public static class LegacyReceiptImportPolicy
{
    public const string EnabledSettingKey = "legacy.receipt_import.enabled";

    /// <summary>
    /// An explicit toggle wins; without one, the import is enabled only when a
    /// legacy folder path is configured.
    /// </summary>
    public static bool IsEnabled(bool? explicitToggle, string? legacyFolderPath)
    {
        // An explicit false disables the import even when a folder path is set.
        if (!explicitToggle.HasValue)
            return !string.IsNullOrWhiteSpace(legacyFolderPath);
        return explicitToggle.Value;
    }
}
