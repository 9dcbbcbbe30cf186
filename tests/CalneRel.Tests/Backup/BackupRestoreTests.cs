/*
 * Backs up one throw-away profile and restores the sealed bytes into another profile, or into the
 * same one, through BackupService. Staging decrypts and checks the bundle but leaves the open
 * database alone; the next DatabaseService open applies what was staged and clears it. The outcome
 * depends on where the bundle is restored: a fresh profile gives a new-device migration that needs
 * fiscal reactivation, and the profile that made it gives same-device recovery. A wrong passphrase
 * or a flipped byte is refused before anything is staged, and the secrets entry carries the
 * database master key but not the fiscal private key or the device binding token.
 */
using CalneRel.Core.Backup;
using CalneRel.Services;
using CalneRel.Services.Backup;

namespace CalneRel.Tests.Backup;

/// <summary>
/// Backup and restore through BackupService as MauiProgram builds it, on throw-away profiles; the
/// staged restore is applied by the next DatabaseService open, as at a real start.
/// </summary>
[Collection("ProfileEnvironment")]
public sealed class BackupRestoreTests
{
    /// <summary>
    /// The same passphrase seals every backup here; a test that passes any other string expects the
    /// bundle to be refused.
    /// </summary>
    private const string Passphrase = "correct horse battery";
    /// <summary>
    /// A setting written only into the source profile, so its value after a reopen shows whether
    /// the restored data arrived.
    /// </summary>
    private const string MarkerKey = "backup.test.marker";
    /// <summary>
    /// Secure-store name of the database master key; the backup's secrets entry must carry it, and
    /// startup recovery must leave a valid one behind.
    /// </summary>
    private const string MasterKey = "telrador.db.master_key.v1";

    /// <summary>
    /// Each BackupService gets a DeviceIdentityService over the given profile's key store, so a
    /// bundle made in one profile reads as another device's in a second profile and as the same
    /// device's in its own.
    /// </summary>
    private static BackupService Backups(TestProfile profile, DatabaseService db) =>
        new(db, profile.Keys, new DeviceIdentityService(new PreferencesService(), profile.Keys), new DataProfilePaths());

    /// <summary>A profile with one recognisable setting, backed up; returns the sealed bytes.</summary>
    private static async Task<byte[]> MakeBackupAsync(string marker)
    {
        // The source profile is disposed when this method returns; only the returned bytes outlive
        // it.
        using var source = new TestProfile();
        var db = source.Database();
        await db.InitializeDatabaseAsync();
        await db.SetSettingAsync(MarkerKey, marker);
        var created = await Backups(source, db).CreateAsync(Passphrase, 1);
        // Checks the envelope shape on the untouched bytes, before any test tampers with them.
        Assert.True(BackupCryptoEnvelope.LooksLikeBackup(created.Content));
        return created.Content;
    }

    [Fact]
    public async Task Backup_RestoredIntoAFreshProfileWithTheRightPassphrase()
    {
        var bundle = await MakeBackupAsync("from-the-old-till");

        using var target = new TestProfile();
        var db = target.Database();
        await db.InitializeDatabaseAsync();
        // Staging alone does not write into the running database, as the assertion after this
        // shows.
        var staged = await Backups(target, db).StageRestoreAsync(bundle, Passphrase, 1);
        Assert.Equal(RestoreOutcome.NewDeviceDataMigration, staged.Outcome);
        Assert.True(staged.IntegrityOk && staged.RequiresFiscalReactivation);
        // Staging leaves the running database alone.
        Assert.Null(await db.GetSettingAsync(MarkerKey));
        // The staged restore is applied only by a new open, so this connection is closed before
        // the profile's database is opened again.
        await db.GetDatabaseConnection().CloseAsync();

        var reopened = target.Database();
        await reopened.InitializeDatabaseAsync();

        Assert.Equal("from-the-old-till", await reopened.GetSettingAsync(MarkerKey));
        // TryReadResult reads the record the applier leaves in the data directory; "Applied" means
        // the staged restore went in on this open.
        Assert.Equal("Applied", RestoreApplier.TryReadResult(ProfilePaths.DataDirectory)!.Outcome);
        // The replaced database is kept, not deleted.
        Assert.Single(Directory.GetFiles(Path.Combine(target.Root, "restore-previous"), "sefmanager.db", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task StartupRecovery_StagedBeforeTheDatabaseOpens_IsAppliedOnTheNextOpen()
    {
        var bundle = await MakeBackupAsync("recovered");

        using var target = new TestProfile();
        var backups = Backups(target, target.Database());
        // Startup recovery runs before any database file exists in the target profile, which the
        // next line checks.
        var staged = await backups.StageStartupRecoveryAsync(bundle, Passphrase);
        Assert.True(RestorePreflightPolicy.IsRestorable(staged.Outcome));
        Assert.False(File.Exists(Path.Combine(target.Root, "sefmanager.db")));

        var db = target.Database();
        await db.InitializeDatabaseAsync();

        Assert.Equal("recovered", await db.GetSettingAsync(MarkerKey));
        // The master key now in the profile's key store must be valid for the opener, or the
        // restored database could not be opened.
        Assert.True(BackgroundDatabaseOpener.IsValidKey(target.Keys.Values[MasterKey]));
        // Applied once: nothing stays staged for the start after.
        Assert.False(File.Exists(Path.Combine(target.Root, "restore.pending.json")));
        // Both the pending descriptor and the pending payload are gone after the open, so the next
        // start does not apply the restore again.
        Assert.False(File.Exists(Path.Combine(target.Root, "restore.pending")));
    }

    [Fact]
    public async Task WrongPassphrase_IsRefusedAsIncompatibleTamperedOrCorrupt_AndNothingIsStaged()
    {
        var bundle = await MakeBackupAsync("x");

        using var target = new TestProfile();
        var backups = Backups(target, target.Database());
        // Decrypting with the wrong passphrase fails, which is reported as an outcome rather than
        // thrown.
        var staged = await backups.StageStartupRecoveryAsync(bundle, "not the passphrase");

        Assert.Equal(RestoreOutcome.IncompatibleTamperedOrCorrupt, staged.Outcome);
        Assert.False(RestorePreflightPolicy.IsRestorable(staged.Outcome));
        Assert.False(File.Exists(Path.Combine(target.Root, "restore.pending.json")));
        // InspectAsync, unlike staging, throws BackupCryptoException for the same wrong
        // passphrase.
        await Assert.ThrowsAsync<BackupCryptoException>(() => backups.InspectAsync(bundle, "not the passphrase"));
    }

    [Theory]
    [InlineData(8)]      // the salt in the header
    [InlineData(-1)]     // the last ciphertext byte
    public async Task TamperedBackup_IsRefused(int offset)
    {
        var bundle = await MakeBackupAsync("x");
        // A negative offset counts from the end: for a 1000-byte bundle, -1 gives index 999; XOR
        // with 0x01 flips the lowest bit of that one byte.
        bundle[offset < 0 ? bundle.Length + offset : offset] ^= 0x01;

        using var target = new TestProfile();
        // Preflight only reports the outcome; it stages nothing.
        var pre = await Backups(target, target.Database()).PreflightRestoreAsync(bundle, Passphrase);

        Assert.Equal(RestoreOutcome.IncompatibleTamperedOrCorrupt, pre.Outcome);
        Assert.False(pre.IntegrityOk);
    }

    [Fact]
    public async Task RestoreOnTheDeviceThatMadeIt_IsSameDeviceRecovery()
    {
        using var profile = new TestProfile();
        var db = profile.Database();
        await db.InitializeDatabaseAsync();
        var backups = Backups(profile, db);
        // Created and restored in the same profile, so the device identity matches.
        var created = await backups.CreateAsync(Passphrase, 1);

        var pre = await backups.PreflightRestoreAsync(created.Content, Passphrase);

        Assert.Equal(RestoreOutcome.SameDeviceDataRecovery, pre.Outcome);
        Assert.False(pre.RequiresFiscalReactivation);
        // The fiscal private key and the device binding token never travel.
        Assert.True(pre.Inspection.FiscalPrivateKeyAbsent && pre.Inspection.DeviceBindingTokenAbsent);
    }

    [Fact]
    public async Task Backup_CarriesTheDatabaseKeyButNotTheDeviceSecrets()
    {
        using var profile = new TestProfile();
        var db = profile.Database();
        await db.InitializeDatabaseAsync();
        // Sentinel values planted for the fiscal private key and the binding token, so their
        // absence from the bundle is a real check and not an empty store.
        profile.Keys.Values["telrador.fiscal.private_key"] = "PRIVATE";
        profile.Keys.Values["fiscal.device.binding.token.v1"] = "TOKEN";
        var created = await Backups(profile, db).CreateAsync(Passphrase, 1);

        // BackupContainer.Open decrypts with the passphrase; the secrets entry is JSON mapping
        // key-store names to values.
        var contents = BackupContainer.Open(created.Content, Passphrase);
        var secrets = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(
            contents.Entries[BackupContentPolicy.SecretsEntry])!;
        Assert.Equal(profile.Keys.Values[MasterKey], secrets[MasterKey]);
        Assert.DoesNotContain("telrador.fiscal.private_key", secrets.Keys);
        Assert.DoesNotContain("fiscal.device.binding.token.v1", secrets.Keys);
    }
}
