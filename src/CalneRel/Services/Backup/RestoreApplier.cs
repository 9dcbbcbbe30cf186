using System.Security.Cryptography;
using System.Text.Json;
using CalneRel.Core.Backup;

namespace CalneRel.Services.Backup;

/// <summary>What the last applied restore came to: "Applied", "Failed" or "RolledBack", and when.</summary>
public sealed class RestoreResultRecord
{
    public string Outcome { get; set; } = "";
    public string Utc { get; set; } = "";
}

/// <summary>
/// Stages a verified backup for the next start and applies it there, before the database is
/// opened. The staged copy is sealed again under a random key kept in the secure store, so neither
/// the passphrase nor the backup's secrets lie on disk in the clear. The database the restore
/// replaces is kept beside it, never deleted.
/// </summary>
public static class RestoreApplier
{
    private const string PendingFile = "restore.pending";
    private const string MarkerFile = "restore.pending.json";
    private const string ResultFile = "restore-result.json";
    private const string PreviousDir = "restore-previous";
    private const string DatabaseFile = "sefmanager.db";
    private const string StagingKeyName = "telrador.backup.restore_staging_key.v1";
    private const string ActivationRequiredKey = "fiscal.binding.activation_required";

    private sealed class Marker
    {
        public string Outcome { get; set; } = "";
        public bool RequiresFiscalReactivation { get; set; }
        public string StagedUtc { get; set; } = "";
    }

    /// <summary>The marker is written last, so a half-written stage is never applied.</summary>
    public static async Task StageAsync(string dataDirectory, ISecureKeyStore keys,
        BackupContainerContents contents, BackupRestorePreflight preflight)
    {
        Directory.CreateDirectory(dataDirectory);
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var sealedBytes = BackupContainer.Build(contents.Entries, contents.Manifest, key);
        File.Delete(Path.Combine(dataDirectory, MarkerFile));
        await keys.SetAsync(StagingKeyName, key).ConfigureAwait(false);
        await File.WriteAllBytesAsync(Path.Combine(dataDirectory, PendingFile), sealedBytes).ConfigureAwait(false);
        await File.WriteAllTextAsync(Path.Combine(dataDirectory, MarkerFile), JsonSerializer.Serialize(new Marker
        {
            Outcome = preflight.Outcome.ToString(),
            RequiresFiscalReactivation = preflight.RequiresFiscalReactivation,
            StagedUtc = DateTime.UtcNow.ToString("O"),
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs at start, before the database opens. Returns null when nothing is staged; otherwise the
    /// record it also writes for the support bundle.
    /// </summary>
    public static async Task<RestoreResultRecord?> ApplyPendingAsync(string dataDirectory, ISecureKeyStore keys)
    {
        var markerPath = Path.Combine(dataDirectory, MarkerFile);
        var pendingPath = Path.Combine(dataDirectory, PendingFile);
        if (!File.Exists(markerPath))
            return null;

        string outcome;
        try
        {
            var marker = JsonSerializer.Deserialize<Marker>(await File.ReadAllTextAsync(markerPath).ConfigureAwait(false)) ?? new Marker();
            var key = await keys.GetAsync(StagingKeyName).ConfigureAwait(false);
            var contents = BackupContainer.Open(await File.ReadAllBytesAsync(pendingPath).ConfigureAwait(false), key ?? "");
            outcome = Apply(dataDirectory, keys, contents, marker) ? "Applied" : "RolledBack";
            if (outcome == "Applied")
            {
                foreach (var secret in JsonSerializer.Deserialize<Dictionary<string, string>>(contents.Entries[BackupContentPolicy.SecretsEntry])!)
                    await keys.SetAsync(secret.Key, secret.Value).ConfigureAwait(false);
                foreach (var pref in JsonSerializer.Deserialize<Dictionary<string, string>>(contents.Entries[BackupContentPolicy.PreferencesEntry])!)
                    ProfilePreferences.Set(pref.Key, pref.Value);
                if (marker.RequiresFiscalReactivation)
                    ProfilePreferences.Set(ActivationRequiredKey, "1");
            }
        }
        catch (Exception)
        {
            outcome = "Failed";
        }

        // A stage is tried once: whatever happened, it is not applied again on the next start.
        try { File.Delete(markerPath); } catch { }
        try { File.Delete(pendingPath); } catch { }
        try { await keys.RemoveAsync(StagingKeyName).ConfigureAwait(false); } catch { }

        var record = new RestoreResultRecord { Outcome = outcome, Utc = DateTime.UtcNow.ToString("O") };
        try { await File.WriteAllTextAsync(Path.Combine(dataDirectory, ResultFile), JsonSerializer.Serialize(record)).ConfigureAwait(false); }
        catch { }
        return record;
    }

    public static RestoreResultRecord? TryReadResult(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, ResultFile);
        return File.Exists(path) ? JsonSerializer.Deserialize<RestoreResultRecord>(File.ReadAllText(path)) : null;
    }

    /// <summary>
    /// Moves the current database aside, then writes the backup's files. On any failure the moved
    /// database is put back and false is returned.
    /// </summary>
    private static bool Apply(string dataDirectory, ISecureKeyStore keys, BackupContainerContents contents, Marker marker)
    {
        var previous = Path.Combine(dataDirectory, PreviousDir, DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
        var dbPath = Path.Combine(dataDirectory, DatabaseFile);
        var moved = new List<string>();
        try
        {
            Directory.CreateDirectory(previous);
            foreach (var suffix in new[] { "", "-wal", "-shm" })
            {
                if (!File.Exists(dbPath + suffix)) continue;
                File.Move(dbPath + suffix, Path.Combine(previous, DatabaseFile + suffix));
                moved.Add(suffix);
            }

            WriteAtomically(dbPath, contents.Entries[BackupContentPolicy.DatabaseEntry]);
            if (contents.Entries.TryGetValue(BackupContentPolicy.LicenseEntry, out var license))
                WriteAtomically(Path.Combine(dataDirectory, "license.mimenia.json"), license);
            if (contents.Entries.TryGetValue(BackupContentPolicy.LogoEntry, out var logo))
                WriteAtomically(Path.Combine(dataDirectory, "business_logo.png"), logo);
            foreach (var (name, bytes) in contents.Entries)
            {
                if (!name.StartsWith(BackupContentPolicy.ArchivePrefix, StringComparison.Ordinal)
                    && !name.StartsWith(BackupContentPolicy.LedgerArchivePrefix, StringComparison.Ordinal))
                    continue;
                // Names were checked against the allow-list on open: one file under a fixed folder.
                var target = Path.Combine(dataDirectory, name.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (!File.Exists(target))
                    WriteAtomically(target, bytes);
            }
            return true;
        }
        catch (Exception)
        {
            try { File.Delete(dbPath); } catch { }
            foreach (var suffix in moved)
            {
                try { File.Move(Path.Combine(previous, DatabaseFile + suffix), dbPath + suffix, overwrite: true); } catch { }
            }
            return false;
        }
    }

    private static void WriteAtomically(string path, byte[] bytes)
    {
        var temporary = path + ".restore-tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, path, overwrite: true);
    }
}
