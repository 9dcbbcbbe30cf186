/*
 * Fixed string codes for the connector: audit action names with their table name, diagnostics
 * check keys, and error codes. Other code receives the string values, not the C# names. Changing a
 * value therefore changes the string every consumer compares against, while renaming a constant
 * with the same value does not.
 */
namespace CalneRel.Services.Connector;

/// <summary>
/// Table and the action constants fit the tableName and action string parameters of
/// IConnectorCatalogStore.LogActionAsync. Most values carry the CONNECTOR_ prefix; the three sales
/// agent consent actions do not.
/// </summary>
public static class ConnectorAuditActions
{
    public const string Table = "Connector";
    public const string LanExposureChanged = "CONNECTOR_LAN_EXPOSURE_CHANGED";
    public const string TokenRotated = "CONNECTOR_TOKEN_ROTATED";
    public const string FolderChanged = "CONNECTOR_FOLDER_CHANGED";
    public const string ManualRetry = "CONNECTOR_MANUAL_RETRY";
    public const string LegacyV0Deprecation = "CONNECTOR_LEGACY_V0_DEPRECATION";
    public const string ProductCreated = "CONNECTOR_PRODUCT_CREATED";
    public const string ProductDriftDetected = "CONNECTOR_PRODUCT_DRIFT_DETECTED";
    public const string ProductSynced = "CONNECTOR_PRODUCT_SYNCED";
    public const string ProductSyncSkippedOperatorManaged = "CONNECTOR_PRODUCT_SYNC_SKIPPED_OPERATOR_MANAGED";
    public const string CatalogPolicyDowngraded = "CONNECTOR_CATALOG_POLICY_DOWNGRADED";
    public const string CatalogMaxPolicyChanged = "CONNECTOR_CATALOG_MAX_POLICY_CHANGED";
    public const string LegacyV0Enabled = "CONNECTOR_LEGACY_V0_ENABLED";
    public const string LegacyV0Disabled = "CONNECTOR_LEGACY_V0_DISABLED";
    public const string ManagedModeEnabled = "CONNECTOR_MANAGED_MODE_ENABLED";
    public const string ManagedModeDisabled = "CONNECTOR_MANAGED_MODE_DISABLED";
    public const string ManagedModeActivationRefused = "CONNECTOR_MANAGED_MODE_ACTIVATION_REFUSED";
    public const string EmergencyModeEnabled = "CONNECTOR_EMERGENCY_MODE_ENABLED";
    public const string EmergencyModeResolved = "CONNECTOR_EMERGENCY_MODE_RESOLVED";
    public const string BindingChanged = "CONNECTOR_BINDING_CHANGED";
    public const string InternalPosBlocked = "CONNECTOR_INTERNAL_POS_BLOCKED";
    public const string OwnerSelectionResolved = "CONNECTOR_OWNER_SELECTION_RESOLVED";
    public const string LegacyUndecidedDefaultedInternal = "CONNECTOR_LEGACY_UNDECIDED_DEFAULTED_INTERNAL";
    public const string ModeResetDeviceChanged = "CONNECTOR_MODE_RESET_DEVICE_CHANGED";
    /// <summary>
    /// The value carries a CONNECTOR_MODE_ prefix that the constant name lacks, as does
    /// RestoreRevalidationRefused.
    /// </summary>
    public const string RestoreRevalidated = "CONNECTOR_MODE_RESTORE_REVALIDATED";
    public const string RestoreRevalidationRefused = "CONNECTOR_MODE_RESTORE_REVALIDATION_REFUSED";
    public const string OperatingModeCheckFailed = "CONNECTOR_OPERATING_MODE_CHECK_FAILED";
    public const string CapabilityHandshakeObserved = "CONNECTOR_CAPABILITY_HANDSHAKE_OBSERVED";
    public const string CanonicalResultQueryObserved = "CONNECTOR_CANONICAL_RESULT_QUERY_OBSERVED";
    public const string SalesAgentConsentEnabled = "SALES_AGENT_CONSENT_ENABLED";
    public const string SalesAgentConsentRevoked = "SALES_AGENT_CONSENT_REVOKED";
    public const string SalesAgentConsentReauthorized = "SALES_AGENT_CONSENT_REAUTHORIZED";
}

/// <summary>
/// Short uppercase keys. AtomicRename maps to ATOMIC, DiskSpace to DISK, Database to DB and
/// HttpLoopback to HTTP, so a value cannot be derived from its name.
/// </summary>
public static class ConnectorDiagnosticsKeys
{
    public const string Folder = "FOLDER";
    public const string AtomicRename = "ATOMIC";
    public const string DiskSpace = "DISK";
    public const string Database = "DB";
    public const string HttpLoopback = "HTTP";
    public const string Token = "TOKEN";
    public const string Lan = "LAN";
}

/// <summary>
/// Error codes as plain strings; three of them carry no CONNECTOR_ prefix.
/// </summary>
public static class ConnectorErrorCodes
{
    public const string AtkRejected = "ATK_REJECTED";
    public const string ProcessingFailed = "CONNECTOR_PROCESSING_FAILED";
    public const string LicenseBlocked = "LICENSE_BLOCKED";
    /// <summary>
    /// The value reads FISCAL_CONFIG_BLOCKED, not a form of the constant name.
    /// </summary>
    public const string ConfigurationBlocked = "FISCAL_CONFIG_BLOCKED";
}
