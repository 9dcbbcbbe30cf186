/*
 * Builds an encrypted backup from the live data profile and reads such backups back for restore.
 * CreateAsync gathers named byte entries (the checkpointed database file, selected secrets and
 * preferences as JSON, and optional license, logo and archive files), adds a manifest and passes
 * them to BackupContainer.Build with the passphrase. On the way back, PreflightAsync opens the
 * container, compares the stored device hash with this device's to choose same-device recovery or
 * new-device migration, and checks integrity. StageAsync then hands only restorable, intact
 * contents to RestoreApplier. Both directions use DeviceHashAsync, which is what makes the hashes
 * comparable.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalneRel.Core;
using CalneRel.Core.Backup;
using CalneRel.Core.Secrets;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Backup;

/// <summary>
/// Makes the encrypted backup container from the live profile, and checks and stages one for the
/// next start (<see cref="RestoreApplier"/>). Nothing here writes the live database.
/// </summary>
public sealed class BackupService : IBackupService
{
    /// <summary>
    /// Key-store names looked up in a backup's secrets entry to report whether those two secrets
    /// were carried.
    /// </summary>
    private const string FiscalPrivateKeyName = "telrador.fiscal.private_key";
    private const string DeviceBindingTokenName = "fiscal.device.binding.token.v1";

    private readonly IDatabaseService _databaseService;
    private readonly ISecureKeyStore _keys;
    private readonly IDeviceIdentityService _deviceIdentity;
    private readonly IDataProfilePaths _paths;

    public BackupService(IDatabaseService databaseService, ISecureKeyStore keys,
        IDeviceIdentityService deviceIdentity, IDataProfilePaths paths)
    {
        _databaseService = databaseService;
        _keys = keys;
        _deviceIdentity = deviceIdentity;
        _paths = paths;
    }

    /// <summary>
    /// Returns the container bytes and a suggested file name without writing any file; the
    /// change-log entry is made only after the container is built.
    /// </summary>
    public async Task<BackupCreateResult> CreateAsync(string passphrase, int userId)
    {
        var data = _paths.DataDirectory;
        // Ordinal keys, so entry names differing only in case stay separate.
        var entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        // The write-ahead log is folded into the file first, so the file alone holds every commit.
        using (var conn = await ((DatabaseService)_databaseService).OpenArchiveSourceConnectionAsync().ConfigureAwait(false))
        {
            // The checkpoint runs on its own connection, which stays open while the file is read
            // right after the log was emptied; the cast requires the concrete DatabaseService and
            // throws InvalidCastException for any other implementation.
            conn.ExecuteScalar<int>("PRAGMA wal_checkpoint(TRUNCATE)");
            entries[BackupContentPolicy.DatabaseEntry] = ReadShared(Path.Combine(data, "sefmanager.db"));
        }

        var secrets = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only names the policy allows and that hold a non-empty value reach the secrets JSON; a
        // missing secret is simply absent, which Inspect later reports.
        foreach (var name in ChannelSecretNames.Inventory.Where(BackupSecretPolicy.IsIncludable))
        {
            var value = await _keys.GetAsync(name).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(value))
                secrets[name] = value;
        }
        entries[BackupContentPolicy.SecretsEntry] = JsonSerializer.SerializeToUtf8Bytes(secrets);

        // Only included keys present in the profile preferences are written, each read as a string
        // with an empty default.
        var prefs = BackupPrefsPolicy.IncludedKeys
            .Where(ProfilePreferences.ContainsKey)
            .ToDictionary(key => key, key => ProfilePreferences.Get(key, ""), StringComparer.Ordinal);
        entries[BackupContentPolicy.PreferencesEntry] = JsonSerializer.SerializeToUtf8Bytes(prefs);

        // License and logo are optional; a missing file just leaves its entry out.
        AddIfPresent(entries, BackupContentPolicy.LicenseEntry, Path.Combine(data, "license.mimenia.json"));
        AddIfPresent(entries, BackupContentPolicy.LogoEntry, Path.Combine(data, "business_logo.png"));
        foreach (var prefix in new[] { BackupContentPolicy.ArchivePrefix, BackupContentPolicy.LedgerArchivePrefix })
        {
            // A prefix such as "x/y/" becomes the directory x/y under the data directory with the
            // platform separator; only files directly inside are taken, each named prefix plus
            // file name and kept only if the policy allows that name.
            var dir = Path.Combine(data, prefix.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(dir)) continue;
            foreach (var file in Directory.GetFiles(dir))
            {
                var name = prefix + Path.GetFileName(file);
                if (BackupContentPolicy.IsAllowedEntryName(name))
                    entries[name] = ReadShared(file);
            }
        }

        // One UTC instant names the file and stamps the manifest; business name, NUI and POS come
        // from the preferences just gathered and are null where absent.
        var now = DateTime.UtcNow;
        var manifest = new BackupManifest
        {
            CreatedAtUtc = now.ToString("O"),
            AppVersion = AppVersionDisplay.AssemblyVersionString(),
            Environment = FiscalArtifactChannel.Current,
            BusinessName = prefs.GetValueOrDefault("fiscal_business_name"),
            BusinessNui = prefs.GetValueOrDefault("fiscal_business_id"),
            PosId = prefs.GetValueOrDefault("fiscal_pos_id"),
            SourceDeviceFingerprintHash = await DeviceHashAsync().ConfigureAwait(false),
        };
        var content = BackupContainer.Build(entries, manifest, passphrase);
        // The stamp has one-second resolution, so two backups within the same second get the same
        // name.
        var fileName = $"MimeNia_Backup_{now:yyyyMMdd_HHmmss}.mnbackup";

        await _databaseService.LogActionAsync("System", "BACKUP_CREATED", fileName, null,
            new { fileName, bytes = content.Length, entries = manifest.Entries.Count, timestamp = DateTime.Now }, userId)
            .ConfigureAwait(false);
        return new BackupCreateResult { Content = content, FileName = fileName, Manifest = manifest };
    }

    /// <exception cref="BackupCryptoException">Wrong passphrase, or a damaged or foreign file.</exception>
    public async Task<BackupInspectionResult> InspectAsync(byte[] bundle, string passphrase)
        => Inspect(await Task.Run(() => BackupContainer.Open(bundle, passphrase)).ConfigureAwait(false));

    /// <summary>
    /// Runs the same checks as staging but stops before anything is staged.
    /// </summary>
    public async Task<BackupRestorePreflight> PreflightRestoreAsync(byte[] bundle, string passphrase)
        => (await PreflightAsync(bundle, passphrase).ConfigureAwait(false)).Preflight;

    /// <summary>
    /// The restore is logged only under the same conditions StageAsync stages on; a wrong
    /// passphrase or a failed integrity check returns the preflight without a log entry.
    /// </summary>
    public async Task<BackupRestorePreflight> StageRestoreAsync(byte[] bundle, string passphrase, int userId)
    {
        var preflight = await StageAsync(bundle, passphrase).ConfigureAwait(false);
        if (RestorePreflightPolicy.IsRestorable(preflight.Outcome) && preflight.IntegrityOk)
            await _databaseService.LogActionAsync("System", "BACKUP_RESTORE_STAGED", preflight.Outcome.ToString(), null,
                new { outcome = preflight.Outcome.ToString(), preflight.Inspection.CreatedAtUtc, timestamp = DateTime.Now }, userId)
                .ConfigureAwait(false);
        return preflight;
    }

    /// <summary>Runs before the database is open, so nothing is logged to it.</summary>
    public Task<BackupRestorePreflight> StageStartupRecoveryAsync(byte[] bundle, string passphrase)
        => StageAsync(bundle, passphrase);

    /// <summary>
    /// Staging needs contents, a restorable outcome and a clean integrity check; the preflight is
    /// returned in every case so the caller can show why nothing was staged.
    /// </summary>
    private async Task<BackupRestorePreflight> StageAsync(byte[] bundle, string passphrase)
    {
        var (preflight, contents) = await PreflightAsync(bundle, passphrase).ConfigureAwait(false);
        if (contents is null || !RestorePreflightPolicy.IsRestorable(preflight.Outcome) || !preflight.IntegrityOk)
            return preflight;
        await RestoreApplier.StageAsync(_paths.DataDirectory, _keys, contents, preflight).ConfigureAwait(false);
        return preflight;
    }

    /// <summary>
    /// A crypto failure becomes a corrupt outcome instead of an exception, and contents are null
    /// only in that case.
    /// </summary>
    private async Task<(BackupRestorePreflight Preflight, BackupContainerContents? Contents)> PreflightAsync(byte[] bundle, string passphrase)
    {
        BackupContainerContents contents;
        try
        {
            contents = await Task.Run(() => BackupContainer.Open(bundle, passphrase)).ConfigureAwait(false);
        }
        catch (BackupCryptoException)
        {
            return (new BackupRestorePreflight { Outcome = RestoreOutcome.IncompatibleTamperedOrCorrupt, IntegrityOk = false }, null);
        }

        var inspection = Inspect(contents);
        // A missing or empty source hash counts as another device, so such a backup is treated as
        // migration and requires fiscal reactivation.
        var sameDevice = !string.IsNullOrEmpty(inspection.SourceDeviceFingerprintHash)
            && string.Equals(inspection.SourceDeviceFingerprintHash, await DeviceHashAsync().ConfigureAwait(false), StringComparison.Ordinal);
        var outcome = sameDevice ? RestoreOutcome.SameDeviceDataRecovery : RestoreOutcome.NewDeviceDataMigration;
        // IntegrityOk is true only when VerifyIntegrity reports no problems.
        return (new BackupRestorePreflight
        {
            Outcome = outcome,
            Inspection = inspection,
            RequiresFiscalReactivation = outcome == RestoreOutcome.NewDeviceDataMigration,
            IntegrityOk = BackupContainer.VerifyIntegrity(contents).Count == 0,
        }, contents);
    }

    private static BackupInspectionResult Inspect(BackupContainerContents contents)
    {
        // Only the secret names matter here; a secrets entry holding JSON null reads as empty, so
        // both secrets are reported absent.
        var secrets = JsonSerializer.Deserialize<Dictionary<string, string>>(contents.Entries[BackupContentPolicy.SecretsEntry])
                      ?? new Dictionary<string, string>();
        var m = contents.Manifest;
        return new BackupInspectionResult
        {
            BusinessName = m.BusinessName,
            BusinessNui = m.BusinessNui,
            PosId = m.PosId,
            Environment = m.Environment,
            CreatedAtUtc = m.CreatedAtUtc,
            AppVersion = m.AppVersion,
            SourceDeviceFingerprintHash = m.SourceDeviceFingerprintHash,
            FiscalPrivateKeyAbsent = !secrets.ContainsKey(FiscalPrivateKeyName),
            DeviceBindingTokenAbsent = !secrets.ContainsKey(DeviceBindingTokenName),
        };
    }

    /// <summary>The device fingerprint is hashed again, so the backup never carries it as such.</summary>
    private async Task<string> DeviceHashAsync()
    {
        // SHA-256 gives 32 bytes, printed as 64 uppercase hex characters; the fixed prefix makes
        // the result differ from a plain hash of the fingerprint.
        var identity = await _deviceIdentity.GetAsync().ConfigureAwait(false);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("backup-source|" + identity.Fingerprint)));
    }

    private static void AddIfPresent(Dictionary<string, byte[]> entries, string name, string path)
    {
        if (File.Exists(path))
            entries[name] = ReadShared(path);
    }

    /// <summary>The app keeps its files open; they are read without locking them.</summary>
    private static byte[] ReadShared(string path)
    {
        // Sharing read, write and delete leaves the app's own open handles working; the whole file
        // is buffered in memory.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
}
