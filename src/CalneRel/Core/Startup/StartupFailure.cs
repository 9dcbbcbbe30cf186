namespace CalneRel.Core.Startup;

/// <summary>
/// The data directory exists but the operating system will not let the application use it — full disk,
/// read-only media, or an access failure. The directory cannot be assumed to be the operator's fault:
/// it is a machine-level condition, and the safe answer is to stop and say so rather than fall back to
/// a first run in the same directory and overwrite whatever is really there.
/// </summary>
public sealed class ProfileStorageUnavailableException : Exception
{
    public ProfileStorageUnavailableException(string directory, Exception inner)
        : base("The profile storage directory could not be prepared.", inner)
    {
        Directory = directory ?? "";
    }

    public string Directory { get; }
}

/// <summary>
/// SQLite stayed busy through the whole connection retry budget. The file is intact and no data is at
/// risk, so this must never reach the restore offer: repairing or replacing a database that another
/// process merely holds for a moment is how an operator loses a day's documents.
/// </summary>
public sealed class StartupDatabaseBusyException : Exception
{
    public StartupDatabaseBusyException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

/// <summary>
/// Creates and verifies the profile storage directory — the preflight half of the fail-closed
/// first-run gate. Lives apart from <see cref="StartupFailureClassifier"/> because its job is to touch
/// the disk, and it throws rather than returning a flag: a storage failure is discovered once, at
/// preflight, not rediscovered later as a misleading database error.
/// </summary>
public static class ProfileStorage
{
    public static void EnsureUsable(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            throw new ArgumentException("A profile directory is required.", nameof(directory));

        try
        {
            // CreateDirectory does nothing when the directory already exists, so this call also
            // covers an existing directory; any failure, including a path held by a file, is
            // rewrapped as a storage failure.
            System.IO.Directory.CreateDirectory(directory);
        }
        catch (Exception ex)
        {
            throw new ProfileStorageUnavailableException(directory, ex);
        }

        // Confirm the directory is actually there before the database opens against it.
        if (!System.IO.Directory.Exists(directory))
        {
            throw new ProfileStorageUnavailableException(directory,
                new IOException("The directory did not exist after it was created."));
        }
    }
}

/// <summary>
/// Decides what kind of startup failure this is, so the recovery screen offers a restore only when
/// restoring can actually help.
///
/// First-run versus corrupt-database detection was previously "is app.db present at all?", which made
/// every other failure look like a new installation: a storage problem, a path that exists only as a
/// file, a locked database, or a malformed database file all dropped the operator into the offer to
/// restore from a backup.
///
/// Doing that repeatedly while nothing is written is harmless; doing it once after a failed migration
/// has already begun is not — restoring then discards whatever partial change the earlier attempt made,
/// which is precisely the cache-failure data-loss path recorded against this area.
/// </summary>
public static class StartupFailureClassifier
{
    /// <summary>
    /// <paramref name="databaseExists"/> is the installation signal — it stops "the database file is
    /// here but unreadable" from reading as "this is a new installation". <paramref name="error"/> is
    /// the failure itself; a <c>null</c> error means the database simply is not there yet, which is the
    /// ordinary first run.
    /// </summary>
    public static StartupFailureKind Classify(bool databaseExists, Exception? error)
    {
        // Storage and busy checks come before the databaseExists test, so a busy or unavailable
        // store is never classified as unreadable and never offered a restore, even when the file
        // exists.
        if (Unwrap<ProfileStorageUnavailableException>(error) is not null)
            return StartupFailureKind.StorageUnavailable;

        if (Unwrap<StartupDatabaseBusyException>(error) is not null)
            return StartupFailureKind.DatabaseBusy;

        // With no file and no error this is a first run; a missing file together with an error is
        // treated as storage, not a new installation.
        if (!databaseExists)
        {
            // No database file is only a first run while nothing has failed. A missing file alongside
            // a failure is a storage problem, not an installation that has never run.
            return error is null ? StartupFailureKind.FirstRun : StartupFailureKind.StorageUnavailable;
        }

        // A present database with no error also reports FirstRun, the same kind as a missing file
        // without an error.
        return error is null ? StartupFailureKind.FirstRun : StartupFailureKind.DatabaseUnreadable;
    }

    /// <summary>Restore is offered for exactly one condition: a database that is present but unusable.</summary>
    public static bool OffersRestore(StartupFailureKind kind)
        => kind == StartupFailureKind.DatabaseUnreadable;

    /// <summary>
    /// A stable code for support, so a screenshot identifies the condition without quoting a full
    /// platform exception message that embeds local paths and user names.
    /// </summary>
    public static string ReasonCode(StartupFailureKind kind) => kind switch
    {
        StartupFailureKind.FirstRun => "startup.first_run",
        StartupFailureKind.StorageUnavailable => "startup.storage_unavailable",
        StartupFailureKind.DatabaseUnreadable => "startup.database_unreadable",
        StartupFailureKind.DatabaseBusy => "startup.database_busy",
        _ => "startup.unknown"
    };

    /// <summary>
    /// Matches from a drive letter up to the first " (" or end of message, so a path with spaces is
    /// replaced whole while a trailing parenthesised note is kept.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex WindowsPath =
        new(@"[A-Za-z]:[\\/].*?(?=\s\(|$)", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Needs at least two slash-separated segments, so a lone "/" or a ratio such as "1/2" is left
    /// as it stands.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex UnixPath =
        new(@"/[^\s]*(?:/[^\s]*)+", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Remove local paths, which would identify the machine or the user, from an error message before
    /// it is shown or copied. An empty message is normal — a SQLite "disk I/O error" often carries none —
    /// and must come back empty rather than as a fabricated detail line.
    /// </summary>
    public static string Sanitize(string? message)
    {
        // Null or whitespace comes back empty rather than with placeholders.
        if (string.IsNullOrWhiteSpace(message)) return "";

        var cleaned = WindowsPath.Replace(message, "<path>");
        cleaned = UnixPath.Replace(cleaned, "<path>");
        return cleaned.Trim();
    }

    /// <summary>
    /// Walks only the InnerException chain; an AggregateException's other inner exceptions are not
    /// searched.
    /// </summary>
    private static T? Unwrap<T>(Exception? error) where T : Exception
    {
        // The connection retry wraps its own failure, so the storage exception the caller wants may be
        // the cause rather than the thrown exception itself.
        for (var current = error; current is not null; current = current.InnerException)
            if (current is T match) return match;
        return null;
    }
}
