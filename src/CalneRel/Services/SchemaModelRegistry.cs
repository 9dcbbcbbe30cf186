/*
 * Holds the fixed inputs for SchemaPreMigrator.PreMigrateAsync: the model types whose tables get
 * missing NOT NULL columns added, and the semantic defaults that are then backfilled.
 */
using CalneRel.Models.Database;

namespace CalneRel.Services;

/// <summary>
/// The model types whose tables the pre-migrator inspects, and the semantic defaults
/// it backfills.
/// </summary>
internal static class SchemaModelRegistry
{
    public static readonly Type[] Models =
    {
        typeof(User),
        typeof(Transaction),
        typeof(TransactionItem),
        typeof(Product),
        typeof(Setting),
        typeof(AuditLog),
        typeof(FiscalDevice),
        typeof(Company),
        typeof(TransactionLog),
        typeof(FiscalAuditLog),
        typeof(TransactionAuditTrail),
        typeof(SystemAccessLog),
        typeof(SystemErrorLog),
        typeof(AuditArchive),
        typeof(AuditUser),
        typeof(AuditorAccessSession),
        typeof(MeasuringUnit),
        typeof(GoodsServiceCategory),
        typeof(FiscalTransmissionLog),
        typeof(FiscalLedgerArchive),
        typeof(TransmissionLedgerChainStateRow),
        typeof(FiscalYearArchive),
        typeof(FiscalDeviceBinding),
        typeof(FiscalDailyCouponSequence),
        typeof(IntegrationInbox),
        typeof(IntegrationResultOutbox),
        typeof(ConnectorOperatingState),
        typeof(PlanetInstallationRegistration),
        typeof(ConsumedIdentityGrant),
        typeof(LocalPersistentSession),
        typeof(LocalSessionEpoch),
        typeof(AppNotification),
        typeof(NotificationReadReceipt),
        typeof(AuditChainStateRow),
        typeof(CouponEmailDelivery),
        typeof(ProductImportBatch),
        typeof(ProductImportChange)
    };

    /// <summary>
    /// Because of this entry, a failure pre-migrating IntegrationInbox propagates instead of being
    /// swallowed. If Operation is missing, it is added with DEFAULT 'SALE'. Existing rows holding
    /// '' or NULL are then rewritten to 'SALE'.
    /// </summary>
    public static readonly SemanticColumnDefault[] SemanticDefaults =
    {
        new SemanticColumnDefault("IntegrationInbox", "Operation", "'SALE'", "''")
    };
}
