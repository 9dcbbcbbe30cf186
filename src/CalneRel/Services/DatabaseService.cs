using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalneRel.Core.Audit;
using CalneRel.Core.Export;
using CalneRel.Core.Startup;
using CalneRel.Core.Support;
using CalneRel.Models.Database;
using CalneRel.Services.Connector;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Notifications;
using SQLite;

namespace CalneRel.Services;

/// <summary>
/// The encrypted application database (<c>&lt;DataDirectory&gt;/sefmanager.db</c>), opened or created
/// on first use with the key held in the secure key store. Query members live in
/// DatabaseService.Queries.cs.
/// </summary>
public partial class DatabaseService : IDatabaseService, CalneRel.Services.Connector.ISqliteConnectionProvider
{
    private const string DatabaseFileName = "sefmanager.db";
    private const string MasterKeyName = "telrador.db.master_key.v1";
    private const string UpdateTelemetryKey = "telemetry.update";
    private const int PasswordIterations = 210_000;
    private const int PasswordSaltBytes = 32;
    private const int PasswordHashBytes = 32;

    private readonly ISecureKeyStore _secureKeyStore;
    private readonly IDataProfilePaths _paths;
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private readonly object _readConnectionsLock = new();
    private readonly Dictionary<ReportReadConnection, SQLiteAsyncConnection> _readConnections = new();

    private SQLiteAsyncConnection? _database;
    private string? _key;
    private Func<IAuditChainWriter>? _auditChain;
    private Func<Task<AuditChainStartResult>>? _startAuditChain;

    public DatabaseService(ISecureKeyStore secureKeyStore, IDataProfilePaths paths)
    {
        _secureKeyStore = secureKeyStore;
        _paths = paths;
    }

    private string DatabasePath => Path.Combine(_paths.DataDirectory, DatabaseFileName);

    /// <summary>
    /// The open read/write connection; opens (or creates) the database on first use.
    /// </summary>
    private async Task<SQLiteAsyncConnection> GetDbAsync()
    {
        if (_database == null)
            await InitializeDatabaseAsync().ConfigureAwait(false);
        return _database!;
    }

    /// <summary>
    /// The read connection for a report query: Default is the main connection; Reports and Export
    /// each get their own read-only connection so a long aggregate does not queue behind app work.
    /// </summary>
    private async Task<SQLiteAsyncConnection> GetReadConnectionAsync(ReportReadConnection which)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        if (which == ReportReadConnection.Default)
            return db;
        lock (_readConnectionsLock)
        {
            if (!_readConnections.TryGetValue(which, out var conn))
            {
                conn = new SQLiteAsyncConnection(ConnectionString(SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex));
                _readConnections[which] = conn;
            }
            return conn;
        }
    }

    private SQLiteConnectionString ConnectionString(SQLiteOpenFlags flags) =>
        new(DatabasePath, flags, storeDateTimeAsTicks: true, key: _key);

    // ───── Connections ─────

    public SQLiteAsyncConnection GetDatabaseConnection() =>
        _database ?? throw new InvalidOperationException("The database is not initialized.");

    public SQLiteAsyncConnection GetConnection()
    {
        if (_database == null)
            Task.Run(InitializeDatabaseAsync).GetAwaiter().GetResult();
        return _database!;
    }

    /// <summary>
    /// A fresh read/write connection for the audit chain and the transmission ledger; the caller
    /// disposes it.
    /// </summary>
    public SQLiteConnection OpenAuditChainConnection()
    {
        if (_key == null)
            GetConnection();
        return new SQLiteConnection(ConnectionString(SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex));
    }

    /// <summary>
    /// A fresh synchronous connection the fiscal-year archive reads and copies from; the caller
    /// disposes it.
    /// </summary>
    public async Task<SQLiteConnection> OpenArchiveSourceConnectionAsync()
    {
        await GetDbAsync().ConfigureAwait(false);
        return new SQLiteConnection(ConnectionString(SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex));
    }

    // ───── Audit chain ─────

    public IAuditChainWriter? AuditChain => _auditChain?.Invoke();

    /// <summary>
    /// The chain is resolved lazily because it depends on this service; the start delegate runs
    /// once the schema is in place.
    /// </summary>
    public void UseAuditChain(Func<IAuditChainWriter> chain, Func<Task<AuditChainStartResult>> start)
    {
        _auditChain = chain;
        _startAuditChain = start;
    }

    // ───── Lifecycle ─────

    public async Task InitializeDatabaseAsync()
    {
        if (_database != null) return;
        await _initLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_database != null) return;
            await Backup.RestoreApplier.ApplyPendingAsync(_paths.DataDirectory, _secureKeyStore).ConfigureAwait(false);
            _database = File.Exists(DatabasePath)
                ? await OpenExistingAsync().ConfigureAwait(false)
                : await CreateAsync().ConfigureAwait(false);
            StartupDatabaseIncidentStore.Clear();
        }
        finally
        {
            _initLock.Release();
        }

        if (_startAuditChain != null)
        {
            try
            {
                await _startAuditChain().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The chain keeps its own state; an append stays refused until it starts cleanly.
                System.Diagnostics.Debug.WriteLine($"[Database] Audit chain start failed: {ex.Message}");
            }
        }
    }

    public async Task<bool> IsDatabaseInitializedAsync()
    {
        try
        {
            var db = await GetDbAsync().ConfigureAwait(false);
            await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM sqlite_master").ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Opens (or creates) the database only. The stress seeder calls this before it reads users
    /// and creates its admin itself, so the credentials are not used here.
    /// </summary>
    public Task InitializeDatabaseForUser(string username, string password) => InitializeDatabaseAsync();

    /// <summary>
    /// First run: the key is read or generated, then the file is created with it and the schema
    /// applied. A failure is recorded as a startup incident and rethrown.
    /// </summary>
    private async Task<SQLiteAsyncConnection> CreateAsync()
    {
        SQLiteAsyncConnection? conn = null;
        try
        {
            ProfileStorage.EnsureUsable(_paths.DataDirectory);
            var key = await _secureKeyStore.GetAsync(MasterKeyName).ConfigureAwait(false);
            if (!BackgroundDatabaseOpener.IsValidKey(key))
            {
                // 32 random bytes as hex: exactly 64 letters or digits, as IsValidKey requires.
                key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                await _secureKeyStore.SetAsync(MasterKeyName, key).ConfigureAwait(false);
            }

            await BackgroundDatabaseOpener.RunUnderOpenGateAsync(async () =>
            {
                _key = key;
                conn = new SQLiteAsyncConnection(ConnectionString(
                    SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex));
                await ApplySchemaAsync(conn).ConfigureAwait(false);
            }).ConfigureAwait(false);
            return conn!;
        }
        catch (Exception ex)
        {
            if (conn != null)
            {
                try { await conn.CloseAsync().ConfigureAwait(false); } catch { }
            }
            _key = null;
            var kind = StartupFailureClassifier.Classify(File.Exists(DatabasePath), ex);
            StartupDatabaseIncidentStore.Record(kind == StartupFailureKind.DatabaseBusy ? "database-busy" : "database-create", ex, kind);
            throw;
        }
    }

    /// <summary>
    /// An existing file goes through BackgroundDatabaseOpener: validated with the stored key,
    /// then opened read/write and the schema applied, all under the open gate.
    /// </summary>
    private async Task<SQLiteAsyncConnection> OpenExistingAsync()
    {
        var schemaStarted = false;
        var opener = BackgroundDatabaseOpener.CreateProduction(DatabasePath, _ => _secureKeyStore.GetAsync(MasterKeyName));
        var result = await opener.OpenExistingAndInitializeAsync(async (conn, _) =>
        {
            schemaStarted = true;
            await ApplySchemaAsync(conn).ConfigureAwait(false);
        }).ConfigureAwait(false);

        if (result.Status == BackgroundDbOpenStatus.Ready)
        {
            _key = result.Key;
            return result.Connection!;
        }

        Exception error = result.Status == BackgroundDbOpenStatus.Busy
            ? new StartupDatabaseBusyException("The database stayed busy while it was opened.")
            : new InvalidOperationException($"The database could not be opened ({result.Status}).");
        var kind = StartupFailureClassifier.Classify(File.Exists(DatabasePath), error);
        var stage = kind != StartupFailureKind.DatabaseBusy ? "database-open"
            : schemaStarted ? "database-busy-initialization"
            : "database-busy";
        StartupDatabaseIncidentStore.Record(stage, error, kind);
        throw error;
    }

    /// <summary>
    /// Idempotent: missing NOT NULL columns are added first, then every registered table is
    /// created, then the indexes, triggers and full-text tables, then the reference codes.
    /// </summary>
    private static async Task ApplySchemaAsync(SQLiteAsyncConnection conn)
    {
        await conn.ExecuteScalarAsync<string>("PRAGMA journal_mode=WAL").ConfigureAwait(false);
        await SchemaPreMigrator.PreMigrateAsync(conn, SchemaModelRegistry.Models, SchemaModelRegistry.SemanticDefaults)
            .ConfigureAwait(false);
        await conn.CreateTablesAsync(CreateFlags.None, SchemaModelRegistry.Models).ConfigureAwait(false);
        // Written by the identity grant applier; not in the registry.
        await conn.CreateTableAsync<IdentitySetupClaim>().ConfigureAwait(false);

        await IntegrationInboxSchema.MigrateAsync(conn).ConfigureAwait(false);
        await IntegrationResultOutboxSchema.MigrateAsync(conn).ConfigureAwait(false);
        await AppNotificationSchema.EnsureAsync(conn).ConfigureAwait(false);
        await FiscalRecordSchema.MigrateAsync(conn).ConfigureAwait(false);

        await EnsureFullTextAsync(conn, TransactionSearchSchema.FtsTableName,
            TransactionSearchSchema.SetupStatements, TransactionSearchSchema.RebuildSql).ConfigureAwait(false);
        await EnsureFullTextAsync(conn, ProductSearchSchema.FtsTableName,
            ProductSearchSchema.SetupStatements, ProductSearchSchema.RebuildSql).ConfigureAwait(false);
        await EnsureReferenceCodesAsync(conn).ConfigureAwait(false);
    }

    /// <summary>
    /// The unit and goods/service category codes the program itself uses, written where missing:
    /// the connector sample's line, the import's defaults (which the product form offers too), the
    /// unit ProductAutoCreateService gives a receipt item without one, a receipt item's defaults, and
    /// the codes the import reader resolves its unit words to (ProductImportUnit.Resolve).
    /// </summary>
    private static async Task EnsureReferenceCodesAsync(SQLiteAsyncConnection conn)
    {
        var sample = Connector.ConnectorSampleJson.Sample().Lines[0];
        var receiptItem = new Models.JsonReceipt.JsonReceiptItem();
        string[] units = [sample.Unit, Core.Catalog.ProductImportValidate.DefaultUnit, new ProductAutoCreateSettings().DefaultUnit, receiptItem.Unit,
            "CP", "KGN", "GRM", "LTR", "LM", "MTS", "MTV", "XBX", "PK", "SET"];
        string[] categories = [sample.Category, Core.Catalog.ProductImportValidate.DefaultGoodsCategory, receiptItem.Type];
        foreach (var code in units.Distinct())
            await conn.ExecuteAsync("INSERT OR IGNORE INTO MeasuringUnits (Code) VALUES (?)", code).ConfigureAwait(false);
        foreach (var code in categories.Distinct())
            await conn.ExecuteAsync("INSERT OR IGNORE INTO GoodsServiceCategories (Code) VALUES (?)", code).ConfigureAwait(false);
    }

    /// <summary>
    /// A full-text table created over rows that already exist is rebuilt once, so they are found.
    /// </summary>
    private static async Task EnsureFullTextAsync(SQLiteAsyncConnection conn, string table,
        IReadOnlyList<string> setup, string rebuildSql)
    {
        var existed = await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = ?", table).ConfigureAwait(false) > 0;
        foreach (var sql in setup)
            await conn.ExecuteAsync(sql).ConfigureAwait(false);
        if (!existed)
            await conn.ExecuteAsync(rebuildSql).ConfigureAwait(false);
    }

    // ───── Settings ─────

    public async Task<string?> GetSettingAsync(string key, string? defaultValue = null)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var rows = await db.QueryAsync<Setting>("SELECT * FROM Settings WHERE Key = ? LIMIT 1", key).ConfigureAwait(false);
        return rows.Count > 0 && rows[0].Value != null ? rows[0].Value : defaultValue;
    }

    /// <summary>
    /// Inserts or overwrites the value; a null description keeps the stored one.
    /// </summary>
    public async Task<bool> SetSettingAsync(string key, string value, string? description = null)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var changed = await db.ExecuteAsync(
            "INSERT INTO Settings (Key, Value, Description, ModifiedDate) VALUES (?, ?, ?, ?) " +
            "ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value, " +
            "Description = COALESCE(excluded.Description, Settings.Description), ModifiedDate = excluded.ModifiedDate",
            key, value, description, DateTime.Now).ConfigureAwait(false);
        return changed > 0;
    }

    public async Task<Dictionary<string, string>> GetAllSettingsAsync()
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var rows = await db.QueryAsync<Setting>("SELECT * FROM Settings ORDER BY Key").ConfigureAwait(false);
        return rows.ToDictionary(r => r.Key, r => r.Value ?? "");
    }

    /// <summary>
    /// Keeps only the latest update outcome, under the key SupportBundleService reads.
    /// </summary>
    public Task RecordUpdateTelemetryAsync(string stage, string? outcome, string? code, string? installedVersion,
        string? targetVersion, string? applicationId, string platform, string? channel)
    {
        var payload = DiagnosticTelemetry.UpdateEvent(DateTime.UtcNow.ToString("O"), stage, outcome, code, targetVersion);
        return SetSettingAsync(UpdateTelemetryKey, JsonSerializer.Serialize(payload),
            "Bounded update outcome telemetry for support diagnostics");
    }

    // ───── Change log ─────

    /// <summary>
    /// Writes an AuditLog row with the old and new values redacted; changes the projection
    /// mirrors also go to the canonical audit chain, best effort.
    /// </summary>
    public async Task LogActionAsync(string tableName, string actionType, string recordId, object? details, object? metadata, int createdBy = 0)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var oldValues = AuditActionProjection.SerializeRedacted(details);
        var newValues = AuditActionProjection.SerializeRedacted(metadata);
        var now = DateTime.Now;
        await db.ExecuteAsync(
            "INSERT INTO AuditLogs (TableName, Action, RecordId, OldValues, NewValues, UserId, Timestamp) VALUES (?, ?, ?, ?, ?, ?, ?)",
            tableName, actionType, recordId, oldValues, newValues, createdBy, now).ConfigureAwait(false);

        if (!AuditActionProjection.ShouldMirror(tableName, actionType))
            return;
        try
        {
            await AuditChainWrite.AppendRequiredAsync(() => AuditChain, new FiscalAuditLog
            {
                LogType = "SYSTEM_MODIFICATION",
                Timestamp = now,
                UserId = createdBy.ToString(),
                ModificationType = actionType,
                AffectedTable = tableName,
                RecordId = recordId,
                OldValues = oldValues,
                NewValues = newValues,
                Details = AuditActionProjection.BuildDetails(tableName, actionType, recordId),
                AdditionalData = AuditActionProjection.BuildAdditionalData(tableName, actionType, recordId, oldValues, newValues),
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Database] Audit mirror skipped: {ex.Message}");
        }
    }

    // ───── Company ─────

    public async Task<Company?> GetCompanyAsync()
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var rows = await db.QueryAsync<Company>("SELECT * FROM Companies ORDER BY Id LIMIT 1").ConfigureAwait(false);
        return rows.FirstOrDefault();
    }

    public async Task<Company> CreateCompanyAsync(Company company)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        if (company.CreatedDate == default)
            company.CreatedDate = DateTime.Now;
        await db.InsertAsync(company).ConfigureAwait(false);
        return company;
    }

    public async Task<bool> UpdateCompanyAsync(Company company)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        return await db.UpdateAsync(company).ConfigureAwait(false) > 0;
    }

    // ───── Users ─────

    public async Task<List<User>> GetAllUsersAsync()
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        return await db.QueryAsync<User>("SELECT * FROM Users ORDER BY Id").ConfigureAwait(false);
    }

    public async Task<User?> GetUserByIdAsync(int id)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var rows = await db.QueryAsync<User>("SELECT * FROM Users WHERE Id = ?", id).ConfigureAwait(false);
        return rows.FirstOrDefault();
    }

    public async Task<User?> GetUserByUsernameAsync(string username)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var rows = await db.QueryAsync<User>(
            "SELECT * FROM Users WHERE Username = ? COLLATE NOCASE ORDER BY Id LIMIT 1", username).ConfigureAwait(false);
        return rows.FirstOrDefault();
    }

    public async Task<int> GetTotalUserCountAsync()
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        return await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM Users").ConfigureAwait(false);
    }

    /// <summary>
    /// Stores the password as a salted PBKDF2 hash; user.Id is filled in on success.
    /// </summary>
    public async Task<bool> CreateUserAsync(User user, string password)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        user.Salt = NewSalt();
        user.PasswordHash = HashPassword(password, user.Salt);
        try
        {
            return await db.InsertAsync(user).ConfigureAwait(false) > 0;
        }
        catch (SQLiteException ex) when (ex.Result == SQLite3.Result.Constraint)
        {
            return false;
        }
    }

    public async Task<bool> UpdateUserAsync(User user)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        user.ModifiedDate = DateTime.Now;
        return await db.UpdateAsync(user).ConfigureAwait(false) > 0;
    }

    /// <summary>The user's own change: the forced-change flag is cleared.</summary>
    public Task<bool> UpdatePasswordAsync(int userId, string newPassword) =>
        SetPasswordAsync(userId, newPassword, mustChange: false);

    /// <summary>An administrator-assigned password must be changed at the next login.</summary>
    public Task<bool> AdminResetPasswordAsync(int userId, string newPassword) =>
        SetPasswordAsync(userId, newPassword, mustChange: true);

    private async Task<bool> SetPasswordAsync(int userId, string newPassword, bool mustChange)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var salt = NewSalt();
        var changed = await db.ExecuteAsync(
            "UPDATE Users SET PasswordHash = ?, Salt = ?, MustChangePassword = ?, ModifiedDate = ? WHERE Id = ?",
            HashPassword(newPassword, salt), salt, mustChange, DateTime.Now, userId).ConfigureAwait(false);
        return changed > 0;
    }

    /// <summary>Only an active user with a matching password validates.</summary>
    public async Task<bool> ValidatePasswordAsync(string username, string password)
    {
        var user = await GetUserByUsernameAsync(username).ConfigureAwait(false);
        if (user == null || !user.IsActive || string.IsNullOrEmpty(user.Salt) || string.IsNullOrEmpty(user.PasswordHash))
            return false;
        byte[] expected;
        try { expected = Convert.FromBase64String(user.PasswordHash); }
        catch (FormatException) { return false; }
        var actual = Convert.FromBase64String(HashPassword(password ?? "", user.Salt));
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>
    /// Forces a password change at the next login; the new password comes through the identity
    /// service's reset.
    /// </summary>
    public async Task<bool> ResetUserPasswordAsync(int userId)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var changed = await db.ExecuteAsync(
            "UPDATE Users SET MustChangePassword = 1, ModifiedDate = ? WHERE Id = ?", DateTime.Now, userId).ConfigureAwait(false);
        return changed > 0;
    }

    public async Task<bool> DeactivateUserAsync(int userId)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var changed = await db.ExecuteAsync(
            "UPDATE Users SET IsActive = 0, ModifiedDate = ? WHERE Id = ?", DateTime.Now, userId).ConfigureAwait(false);
        return changed > 0;
    }

    public async Task<bool> DeleteUserAsync(int userId)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        return await db.ExecuteAsync("DELETE FROM Users WHERE Id = ?", userId).ConfigureAwait(false) > 0;
    }

    /// <summary>A fresh random salt, Base64.</summary>
    internal static string NewSalt() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(PasswordSaltBytes));

    /// <summary>PBKDF2-HMAC-SHA256 of the password with the Base64 salt, Base64.</summary>
    internal static string HashPassword(string password, string salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            Convert.FromBase64String(salt),
            PasswordIterations,
            HashAlgorithmName.SHA256,
            PasswordHashBytes));

    // ───── Reference data ─────

    public async Task<List<MeasuringUnit>> GetMeasuringUnitsAsync()
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        return await db.QueryAsync<MeasuringUnit>("SELECT * FROM MeasuringUnits ORDER BY Code").ConfigureAwait(false);
    }

    public async Task<List<GoodsServiceCategory>> GetGoodsServiceCategoriesAsync()
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        return await db.QueryAsync<GoodsServiceCategory>("SELECT * FROM GoodsServiceCategories ORDER BY Code").ConfigureAwait(false);
    }

    // ───── Fiscal device binding ─────

    public async Task<FiscalDeviceBinding?> GetFiscalDeviceBindingAsync(string certThumbprint)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var rows = await db.QueryAsync<FiscalDeviceBinding>(
            "SELECT * FROM FiscalDeviceBinding WHERE CertThumbprint = ? ORDER BY Id DESC LIMIT 1", certThumbprint).ConfigureAwait(false);
        return rows.FirstOrDefault();
    }

    /// <summary>One row per thumbprint: a row read earlier (Id set) is overwritten in place.</summary>
    public async Task UpsertFiscalDeviceBindingAsync(FiscalDeviceBinding binding)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        binding.ModifiedAtUtc = DateTime.UtcNow;
        if (binding.Id > 0)
            await db.UpdateAsync(binding).ConfigureAwait(false);
        else
            await db.InsertAsync(binding).ConfigureAwait(false);
    }

    // ───── Updates ─────

    /// <summary>
    /// Coupons not yet sent and sent but unconfirmed (the export buckets over all dates), and the
    /// time of the last issued coupon.
    /// </summary>
    public async Task<UpdateFiscalReadinessSnapshot> GetUpdateFiscalReadinessSnapshotAsync()
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var (notSentSql, notSentArgs) = UntransmittedExportQuery.Count(UntransmittedBucket.NotTransmitted, 0, DateTime.MaxValue.Ticks);
        var (unconfirmedSql, unconfirmedArgs) = UntransmittedExportQuery.Count(UntransmittedBucket.SentUnconfirmed, 0, DateTime.MaxValue.Ticks);
        var notSent = await db.ExecuteScalarAsync<int>(notSentSql, notSentArgs).ConfigureAwait(false);
        var unconfirmed = await db.ExecuteScalarAsync<int>(unconfirmedSql, unconfirmedArgs).ConfigureAwait(false);
        var lastTicks = await db.ExecuteScalarAsync<long?>(
            "SELECT MAX(FiscalIssuedAtUtc) FROM \"Transaction\" WHERE FiscalIssuedAtUtc IS NOT NULL").ConfigureAwait(false);
        DateTime? last = lastTicks.HasValue ? new DateTime(lastTicks.Value, DateTimeKind.Utc) : null;
        return new UpdateFiscalReadinessSnapshot(notSent, unconfirmed, last);
    }
}
