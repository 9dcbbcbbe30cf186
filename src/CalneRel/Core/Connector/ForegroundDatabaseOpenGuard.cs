namespace CalneRel.Core.Connector;

/// <summary>
/// Applied before the active operations connection is opened. Prevents a
/// recreated empty operational database from being accepted as if the
/// profile were healthy.
/// </summary>
public static class ForegroundDatabaseOpenGuard
{
    public enum Decision
    {
        Proceed,
        ExistingDatabaseKeyUnavailable,
        EstablishedProfileDatabaseMissing,
        ExistingKeyDatabaseMissing,
        ExistingDatabaseDecryptFailed
    }

    /// <summary>
    /// Called before a new key is created.
    /// Returning a non-Proceed value aborts the open attempt.
    /// </summary>
    public static Decision DecideBeforeNewKey(bool databaseExists)
    {
        // With no file there is nothing a new key could be mismatched with.
        if (!databaseExists) return Decision.Proceed;

        // An existing database must never be paired with a newly created key.
        return Decision.ExistingDatabaseKeyUnavailable;
    }

    /// <summary>
    /// Called after a key has been successfully resolved for this database path.
    /// </summary>
    public static Decision DecideAfterKeyResolved(
        bool databaseExists,
        bool generatedNewKey,
        bool establishedProfile,
        bool bootstrapPending)
    {
        // A fresh key can never open a file encrypted earlier, so the open is refused instead of
        // the data being overwritten.
        if (databaseExists && generatedNewKey)
            return Decision.ExistingDatabaseKeyUnavailable;
        // An established profile without its file is refused whether or not the key was just created.
        if (!databaseExists && establishedProfile)
            return Decision.EstablishedProfileDatabaseMissing;
        // A known key with no file means the database disappeared; only a pending bootstrap on a
        // profile that is not established may carry on and create it.
        if (!databaseExists && !generatedNewKey)
        {
            if (establishedProfile) return Decision.EstablishedProfileDatabaseMissing;
            if (!bootstrapPending) return Decision.ExistingKeyDatabaseMissing;
        }
        return Decision.Proceed;
    }

    /// <summary>
    /// Always the same verdict; having it here keeps every abort reason in one place.
    /// </summary>
    public static Decision DecideAfterDecryptFailure()
        => Decision.ExistingDatabaseDecryptFailed;
}
