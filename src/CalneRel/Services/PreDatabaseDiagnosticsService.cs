using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

/// <summary>
/// Emits bounded, secret-free support evidence before SecureLocalStore or FiscalDatabase are
/// opened. It is intentionally standalone so recovery support still works when local-key bootstrap
/// fails.
/// </summary>
public sealed class PreDatabaseDiagnosticsService(IDataProfilePaths profilePaths) : IPreDatabaseDiagnosticsService
{
    private const string DatabaseFileName = "sefmanager.db";
    private const string SecureStoreFileName = "securekeys.dat";
    private const string DatabaseMasterKeyName = "telrador.db.master_key.v1";
    private const long HashLimitBytes = 4L * 1024L * 1024L;

    public async Task<(byte[] Content, string SuggestedFileName)> BuildAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once up front. After that, only the hashing observes the token.
        cancellationToken.ThrowIfCancellationRequested();
        var generatedAtUtc = DateTime.UtcNow;
        var database = await ObserveFileAsync(Path.Combine(profilePaths.DataDirectory, DatabaseFileName), cancellationToken);
        var secureStoreFile = await ObserveFileAsync(Path.Combine(profilePaths.SettingsDirectory, SecureStoreFileName), cancellationToken);
        // The probe reads the store file on its own, so its outcome can differ from the
        // observation above if the file changes between the two reads.
        var probe = ProbeSecretStore(Path.Combine(profilePaths.SettingsDirectory, SecureStoreFileName));
        var incident = StartupDatabaseIncidentStore.TryRead();
        var reasonCode = Classify(database, secureStoreFile, probe, incident);

        var evidence = new
        {
            schemaVersion = "mimenia-pre-db-diagnostics-v1",
            generatedAtUtc = generatedAtUtc.ToString("O"),
            app = new
            {
                name = "Contoso TELRADOR",
                version = SafeString(() => AppInfo.Current.VersionString),
                build = SafeString(() => AppInfo.Current.BuildString),
                os = SafeString(() => DeviceInfo.Current.Platform.ToString()),
                osVersion = SafeString(() => DeviceInfo.Current.VersionString),
            },
            storage = new
            {
                profileFolderName = "Contoso Accounting\\Contoso TELRADOR",
                dataDirectoryExists = SafeDirectoryExists(profilePaths.DataDirectory),
                settingsDirectoryExists = SafeDirectoryExists(profilePaths.SettingsDirectory),
            },
            classification = new
            {
                reasonCode,
                supportAction = SupportAction(reasonCode),
                priorIncident = incident,
            },
            observedFiles = new
            {
                database,
                secureStore = secureStoreFile,
            },
            localKeyReadiness = probe,
            privacy = new
            {
                containsDatabaseBytes = false,
                containsSecureStoreBytes = false,
                containsDatabaseKey = false,
                containsFiscalPrivateKeyMaterial = false,
                containsPasswordsOrDeviceBindingTokens = false,
                rawLocalPathsAreSensitiveSupportMetadata = false,
            },
        };

        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable after the archive is disposed. Disposing the archive
        // writes the zip central directory, so ToArray must run after this block.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            WriteEntry(archive, "manifest.json", JsonSerializer.Serialize(
                new
                {
                    schemaVersion = "mimenia-pre-db-diagnostics-v1",
                    generatedAtUtc = generatedAtUtc.ToString("O"),
                    appName = "Contoso TELRADOR",
                    description = "Safe support diagnostics before the local database is opened.",
                },
                new JsonSerializerOptions { WriteIndented = true }));
            WriteEntry(archive, "pre-db-diagnostics.json", JsonSerializer.Serialize(
                evidence,
                new JsonSerializerOptions { WriteIndented = true }));
            WriteEntry(archive, "README.txt", ReadmeText());
        }

        // The name uses the same UTC timestamp as the JSON, to the second. Two packages built in
        // the same second get the same name.
        var fileName = $"contoso-telrador-pre-db-diagnostics-{generatedAtUtc:yyyyMMdd-HHmmss}.zip";
        return (buffer.ToArray(), fileName);
    }

    private static async Task<FileObservation> ObserveFileAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            if (!File.Exists(path))
            {
                return FileObservation.Missing;
            }

            var info = new FileInfo(path);
            string? sha256 = null;
            // Files up to 4 MiB (4,194,304 bytes) are hashed. Larger files record only their size,
            // which keeps the package bounded.
            if (info.Length <= HashLimitBytes)
            {
                sha256 = await HashFileAsync(path, cancellationToken);
            }

            return new FileObservation(
                Exists: true,
                SizeBytes: info.Length,
                LastWriteUtc: info.LastWriteTimeUtc.ToString("O"),
                Sha256: sha256 ?? "not-computed-file-exceeds-4MiB",
                ObservationError: null);
        }
        catch (Exception ex)
        {
            // Only the exception type name is kept. Messages can contain local paths, which the
            // package must not include.
            return new FileObservation(
                Exists: null,
                SizeBytes: null,
                LastWriteUtc: null,
                Sha256: null,
                ObservationError: ex.GetType().Name);
        }
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        // Sharing ReadWrite and Delete lets the hash run while the app or another process still
        // holds the file open.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    private static SecretStoreProbe ProbeSecretStore(string path)
    {
        if (!File.Exists(path))
        {
            return new SecretStoreProbe("missing", false, "not-available", null);
        }

        try
        {
            var info = new FileInfo(path);
            if (info.Length > HashLimitBytes)
            {
                return new SecretStoreProbe("too-large", false, "not-available", null);
            }

            var json = File.ReadAllText(path);
            // The store must be a flat JSON object of string values. Any other shape throws
            // JsonException and is reported as invalid-json.
            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (values is null)
            {
                return new SecretStoreProbe("invalid-json", false, "not-available", null);
            }

            if (!values.TryGetValue(DatabaseMasterKeyName, out var protectedB64) || string.IsNullOrWhiteSpace(protectedB64))
            {
                return new SecretStoreProbe("valid-no-database-key", false, "not-available", values.Count);
            }

            try
            {
                var protectedBytes = Convert.FromBase64String(protectedB64);
                byte[]? raw = null;
                try
                {
#if WINDOWS
                    raw = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
#else
                    throw new CryptographicException("DPAPI is available only on Windows.");
#endif
                    // An entry that unprotects to zero bytes is reported as "empty" rather than
                    // "available".
                    return new SecretStoreProbe("valid", true, raw.Length > 0 ? "available" : "empty", values.Count);
                }
                finally
                {
                    // Both the decoded ciphertext and any unprotected key bytes are wiped on every
                    // path. The probe result is built before this finally block runs, so only its
                    // length check depends on the raw bytes.
                    CryptographicOperations.ZeroMemory(protectedBytes);
                    if (raw is not null)
                    {
                        CryptographicOperations.ZeroMemory(raw);
                    }
                }
            }
            catch (CryptographicException)
            {
                // A DPAPI failure still reports the key as present, so Classify skips the
                // master-key-missing branch and reaches the dpapi-key-unavailable branch.
                return new SecretStoreProbe("valid", true, "dpapi-unprotect-failed", values.Count);
            }
            catch (FormatException)
            {
                return new SecretStoreProbe("valid-invalid-database-key-entry", false, "not-available", values.Count);
            }
        }
        catch (UnauthorizedAccessException)
        {
            return new SecretStoreProbe("access-denied", false, "not-available", null);
        }
        catch (IOException)
        {
            return new SecretStoreProbe("read-failed", false, "not-available", null);
        }
        catch (JsonException)
        {
            return new SecretStoreProbe("invalid-json", false, "not-available", null);
        }
    }

    private static string Classify(FileObservation database, FileObservation secureStore, SecretStoreProbe probe, StartupDatabaseIncident? incident)
    {
        // Only an observation that found the file absent sets Exists to false. When the
        // observation itself failed, Exists is null, so this branch does not fire and the case
        // falls through to the later rules.
        if (database.Exists == true && secureStore.Exists == false)
        {
            return "existing-database-secure-store-missing";
        }

        // The State patterns bind to the "is", so this reads as database exists AND State is one
        // of the listed values. It must come before the master-key check, because every one of
        // these states also reports DatabaseMasterKeyPresent as false and would otherwise be
        // misclassified as a missing key.
        if (database.Exists == true && probe.State is "invalid-json" or "valid-invalid-database-key-entry" or "too-large" or "access-denied" or "read-failed")
        {
            return "existing-database-secure-store-unreadable";
        }

        if (database.Exists == true && !probe.DatabaseMasterKeyPresent)
        {
            return "existing-database-master-key-missing";
        }

        if (database.Exists == true && probe.DatabaseMasterKeyState == "dpapi-unprotect-failed")
        {
            return "existing-database-dpapi-key-unavailable";
        }

        // Every remaining existing-database case has readable key material. A prior incident at
        // the "user-count" stage separates a failed user read from an open or migration failure.
        if (database.Exists == true)
        {
            return incident?.Stage == "user-count"
                ? "database-opened-user-read-failed"
                : "existing-database-open-or-migration-failed";
        }

        // Leftover key material without a database is flagged separately, so support does not
        // advise creating a new profile over it.
        if (database.Exists == false && probe.DatabaseMasterKeyPresent)
        {
            return "database-missing-secure-store-remains";
        }

        // This fallback also covers null Exists, meaning the database could not be observed.
        return "profile-files-missing-or-unavailable";
    }

    private static string SupportAction(string reasonCode) => reasonCode switch
    {
        "existing-database-secure-store-missing"
        or "existing-database-master-key-missing"
        or "existing-database-dpapi-key-unavailable"
        or "existing-database-open-or-migration-failed"
        or "database-opened-user-read-failed" => "Preserve the local profile. Do not delete, move, or replace files. Restore a verified backup or send this package to Contoso Support.",
        "database-missing-secure-store-remains" => "Do not create a new profile over the remaining key material. Restore a verified backup or contact Contoso Support.",
        _ => "Confirm whether a verified backup exists before creating a controlled new profile. Send this package to Contoso Support if the cause is unknown.",
    };

    private static void WriteEntry(ZipArchive archive, string name, string content)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.SmallestSize);
        // UTF-8 is written without a BOM so the JSON entries start directly with their content.
        using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        writer.Write(content);
    }

    private static bool SafeDirectoryExists(string path)
    {
        // Any failure while checking the directory is reported as "does not exist" instead of
        // aborting the package.
        try { return Directory.Exists(path); }
        catch { return false; }
    }

    private static string SafeString(Func<string> get)
    {
        // Platform info can throw before the app is fully initialised, so such failures become
        // "unknown".
        try { return get(); }
        catch { return "unknown"; }
    }

    private static string ReadmeText() =>
        "Contoso TELRADOR — Pre-database diagnostic package\n" +
        "=============================================\n" +
        "\n" +
        "This package was created before Contoso TELRADOR opened the local database.\n" +
        "It contains only bounded technical evidence about the profile files and startup classification.\n" +
        "\n" +
        "It does NOT contain the database, securekeys.dat contents, SQLCipher keys, fiscal private keys,\n" +
        "passwords, backup passphrases, or device-binding tokens.\n" +
        "\n" +
        "Do not delete, move, or replace local profile files before Contoso Support has reviewed the evidence.\n";

    private sealed record FileObservation(bool? Exists, long? SizeBytes, string? LastWriteUtc, string? Sha256, string? ObservationError)
    {
        /// <summary>
        /// A Missing observation has Exists set to false, which Classify treats differently from
        /// null (observation failed).
        /// </summary>
        public static FileObservation Missing { get; } = new(false, null, null, null, null);
    }

    private sealed record SecretStoreProbe(
        string State,
        bool DatabaseMasterKeyPresent,
        string DatabaseMasterKeyState,
        int? EntryCount);
}
