using SQLite;

namespace CalneRel.Services;

/// <summary>
/// Off-thread opener for the encrypted database.
///
/// <para><see cref="TryValidateExistingAsync"/> and
/// <see cref="OpenExistingAndInitializeAsync"/> do every file and SQLCipher operation
/// on the thread they run on, so a caller that starts them on a background thread
/// keeps the open, the key lookup and the schema application off the main thread.</para>
///
/// <para>Validation is a real SQLCipher open: the key cost is paid at the first page
/// read against <c>sqlite_master</c>.</para>
///
/// <para>Construction is injected: the key accessor, the database path, the open
/// strategy and the file-existence check are all substitutable.</para>
/// </summary>
public sealed class BackgroundDatabaseOpener
{
    /// <summary>
    /// Process-wide gate that serializes opening and schema application of the
    /// database connection, and any other work passed to
    /// <see cref="RunUnderOpenGateAsync"/>.
    ///
    /// <para>It is <c>static</c> so it holds across every opener instance, not only
    /// within one.</para>
    ///
    /// <para>Acquisition is async (<see cref="SemaphoreSlim.WaitAsync()"/>), so a caller
    /// waiting its turn blocks no thread.</para>
    /// </summary>
    internal static readonly SemaphoreSlim OpenGate = new(1, 1);

    private readonly string _databasePath;
    private readonly Func<CancellationToken, Task<string?>> _readExistingKey;
    private readonly Func<string, string, CancellationToken, Task> _validateDecryptable;
    private readonly Func<string, string, CancellationToken, Task<SQLiteAsyncConnection>> _openReadWrite;
    private readonly Func<string, bool> _fileExists;

    /// <param name="databasePath">The SQLCipher database file.</param>
    /// <param name="readExistingKey">
    /// Resolves the <b>existing</b> <c>MasterKey</c>. Must be side-effect free: it must
    /// never generate a key.
    /// </param>
    /// <param name="validateDecryptable">
    /// Proves the key decrypts the database at the given path; throws if it cannot.
    /// </param>
    /// <param name="openReadWrite">
    /// Opens a read/write <b>FullMutex</b> connection with the key. Defaults to
    /// <see cref="OpenReadWriteNoCreateAsync"/>.
    /// </param>
    /// <param name="fileExists">
    /// Defaults to <see cref="File.Exists(string)"/>.
    /// </param>
    public BackgroundDatabaseOpener(
        string databasePath,
        Func<CancellationToken, Task<string?>> readExistingKey,
        Func<string, string, CancellationToken, Task> validateDecryptable,
        Func<string, string, CancellationToken, Task<SQLiteAsyncConnection>>? openReadWrite = null,
        Func<string, bool>? fileExists = null)
    {
        _databasePath = databasePath;
        _readExistingKey = readExistingKey;
        _validateDecryptable = validateDecryptable;
        // Opening with ReadWrite rather than ReadWriteCreate means a path that vanished after
        // validation fails here instead of creating an empty database.
        _openReadWrite = openReadWrite ?? OpenReadWriteNoCreateAsync;
        // A null fileExists falls back to the real file system, so only tests need to pass one.
        _fileExists = fileExists ?? File.Exists;
    }

    /// <summary>
    /// Builds an opener backed by the real SQLCipher probe / open strategies.
    /// The key accessor is the caller's.
    /// </summary>
    public static BackgroundDatabaseOpener CreateProduction(
        string databasePath,
        Func<CancellationToken, Task<string?>> readExistingKey)
        => new(databasePath, readExistingKey, ProbeReadOnlyAsync, OpenReadWriteNoCreateAsync);

    /// <summary>
    /// Checks that <paramref name="key"/> is exactly 64 letters or digits. Rejects null,
    /// empty, any other length and any value holding other characters, such as a quote.
    /// </summary>
    public static bool IsValidKey(string? key)
        => !string.IsNullOrEmpty(key)
           && key.Length == 64
           && key.All(char.IsLetterOrDigit);

    /// <summary>
    /// Takes the shared open gate, runs <paramref name="action"/> with it held, then
    /// <b>always</b> releases it - even when <paramref name="action"/> throws.
    /// </summary>
    internal static async Task RunUnderOpenGateAsync(Func<Task> action, CancellationToken ct = default)
    {
        // The wait is taken before the try, so a cancelled wait never reaches the finally and
        // never releases a slot it did not hold.
        await OpenGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await action().ConfigureAwait(false);
        }
        finally
        {
            // The release runs even if action throws; skipping it would leave the single slot
            // taken and block every later opener for the rest of the process.
            OpenGate.Release();
        }
    }

    /// <summary>
    /// Validates the existing database - side-effect free apart from <b>reading</b> the
    /// key (never creating one).
    ///
    /// <para><see cref="BackgroundDbOpenStatus.KeyUnavailable"/> when the key lookup fails
    /// or returns no valid key, whether or not a database file exists.</para>
    ///
    /// <para><see cref="BackgroundDbOpenStatus.DatabaseMissing"/> when a valid key resolved
    /// but no file exists.</para>
    /// </summary>
    public async Task<BackgroundDbOpenStatus> TryValidateExistingAsync(CancellationToken ct = default)
    {
        var (status, _) = await ValidateInternalAsync(ct).ConfigureAwait(false);
        return status;
    }

    /// <summary>
    /// Validates the existing database and, on success, opens a read/write connection and
    /// runs <paramref name="initializeSchema"/> against it, all under the open gate.
    /// On failure the connection is closed and the failure classified.
    /// </summary>
    public async Task<BackgroundDbOpenResult> OpenExistingAndInitializeAsync(
        Func<SQLiteAsyncConnection, CancellationToken, Task> initializeSchema,
        CancellationToken ct = default)
    {
        // The gate is held across validation, open and schema application, so no other opener can
        // run its schema work between this probe and this open.
        await OpenGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Validation returns the key it proved, so the read/write open uses the same value and
            // does not read the key a second time.
            var (validated, key) = await ValidateInternalAsync(ct).ConfigureAwait(false);
            if (validated != BackgroundDbOpenStatus.Ready)
            {
                return new BackgroundDbOpenResult(validated, null, null);
            }

            if (!_fileExists(_databasePath))
            {
                // ValidateInternalAsync performs the same existence check - kept so this
                // method never assumes its caller validated first.
                return new BackgroundDbOpenResult(BackgroundDbOpenStatus.DatabaseMissing, null, null);
            }

            SQLiteAsyncConnection? conn = null;
            try
            {
                // The key is never null here, because ValidateInternalAsync only returns Ready
                // alongside a key that passed IsValidKey.
                conn = await _openReadWrite(_databasePath, key!, ct).ConfigureAwait(false);
                await initializeSchema(conn, ct).ConfigureAwait(false);
                // On success the caller owns conn and must close it; this method closes it only on
                // the failure paths.
                return new BackgroundDbOpenResult(BackgroundDbOpenStatus.Ready, conn, key);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A requested cancellation closes any half-opened connection and then propagates
                // rather than being reported as a status.
                await SafeCloseAsync(conn).ConfigureAwait(false);
                throw;
            }
            catch (Exception ex)
            {
                await SafeCloseAsync(conn).ConfigureAwait(false);
                // Any other failure, whether from the open or from initializeSchema, closes the
                // connection and is reported as Busy or OpenFailed.
                return new BackgroundDbOpenResult(ClassifyProbeFailure(ex), null, null);
            }
        }
        finally
        {
            OpenGate.Release();
        }
    }

    /// <summary>
    /// The key is returned only with Ready; every other status pairs with null, so a caller never
    /// receives a key that was not proven.
    /// </summary>
    private async Task<(BackgroundDbOpenStatus Status, string? Key)> ValidateInternalAsync(CancellationToken ct)
    {
        // Reads the existing key only. A lookup that faults is reported as
        // KeyUnavailable, the same as a missing or invalid key; only a requested
        // cancellation propagates.
        string? key;
        try
        {
            key = await _readExistingKey(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // The catch without a filter also takes an OperationCanceledException that was not
            // requested through ct, reporting it as KeyUnavailable.
            return (BackgroundDbOpenStatus.KeyUnavailable, null);
        }

        // IsValidKey admits only 64 letters or digits, so no quote or other punctuation from the
        // stored key can reach the connection string.
        if (!IsValidKey(key))
        {
            return (BackgroundDbOpenStatus.KeyUnavailable, null);
        }

        // A valid key with no file behind it: report DatabaseMissing before any
        // pager interaction, so this probe never creates the database.
        if (!_fileExists(_databasePath))
        {
            return (BackgroundDbOpenStatus.DatabaseMissing, null);
        }

        try
        {
            // Cancellation is checked on the token the caller passed, so a timeout raised inside
            // the probe on another token is classified, not rethrown.
            await _validateDecryptable(_databasePath, key!, ct).ConfigureAwait(false);
            return (BackgroundDbOpenStatus.Ready, key);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // ClassifyProbeFailure yields only Busy or OpenFailed, so WrongKey and
            // DriverUnsupported never come out of this path.
            return (ClassifyProbeFailure(ex), null);
        }
    }

    /// <summary>
    /// Maps a probe failure onto the small status set the caller acts on.
    /// </summary>
    internal static BackgroundDbOpenStatus ClassifyProbeFailure(Exception ex)
    {
        // The whole InnerException chain is searched, because a lock error can arrive wrapped in
        // an outer exception.
        var current = (Exception?)ex;
        while (current is not null)
        {
            if (current is SQLiteException se
                && (se.Result == SQLite3.Result.Busy || se.Result == SQLite3.Result.Locked))
            {
                return BackgroundDbOpenStatus.Busy;
            }

            // ERROR_LOCK_VIOLATION / ERROR_SHARING_VIOLATION - the file is locked.
            if (current is IOException
                && (current.HResult == unchecked((int)0x80070021)
                    || current.HResult == unchecked((int)0x80070020)))
            {
                return BackgroundDbOpenStatus.Busy;
            }

            current = current.InnerException;
        }

        // Anything not recognised as contention, such as a wrong key, ends up here.
        return BackgroundDbOpenStatus.OpenFailed;
    }

    /// <summary>
    /// Proves <paramref name="key"/> decrypts <paramref name="path"/> by reading
    /// <c>sqlite_master</c> over a <b>ReadOnly</b> connection, which is always closed afterwards.
    /// A failed read throws out of here.
    /// </summary>
    private static async Task ProbeReadOnlyAsync(string path, string key, CancellationToken ct)
    {
        // Date storage as ticks is set the same way in both open paths, so the probe reads with
        // the settings the writer uses.
        var options = new SQLiteConnectionString(
            path,
            SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex,
            storeDateTimeAsTicks: true,
            key: key);

        var conn = new SQLiteAsyncConnection(options);
        try
        {
            // First pager read: this is where a wrong key fails.
            await conn.ExecuteScalarAsync<int>("SELECT count(*) FROM sqlite_master");
        }
        finally
        {
            // A failure to close is swallowed so it cannot hide the result of the probe read or
            // the exception thrown by it.
            try { await conn.CloseAsync(); } catch { }
        }
    }

    /// <summary>
    /// Opens a read/write <b>FullMutex</b> connection and reads <c>sqlite_master</c>, so a bad
    /// key surfaces here. <c>ReadWrite</c>, never <c>ReadWriteCreate</c>: the database
    /// already exists.
    /// </summary>
    private static async Task<SQLiteAsyncConnection> OpenReadWriteNoCreateAsync(
        string path,
        string key,
        CancellationToken ct)
    {
        var options = new SQLiteConnectionString(
            path,
            SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex,
            storeDateTimeAsTicks: true,
            key: key);

        var conn = new SQLiteAsyncConnection(options);
        // If this read throws, the new connection is not closed here, and the exception propagates
        // to the caller with no connection to close.
        await conn.ExecuteScalarAsync<int>("SELECT count(*) FROM sqlite_master");
        return conn;
    }

    private static async Task SafeCloseAsync(SQLiteAsyncConnection? conn)
    {
        if (conn == null) return;
        // Errors from close are discarded so that cleanup on a failure path cannot replace the
        // original outcome.
        try { await conn.CloseAsync().ConfigureAwait(false); } catch { }
    }
}
