namespace CalneRel.Services;

/// <summary>
/// Raised when the database is locked by transient contention, so callers can tell a
/// busy database apart from a corrupt, unavailable or wrong-key one by type instead of
/// by message text.
/// </summary>
public sealed class DatabaseBusyException : Exception
{
    /// <summary>
    /// This flag lets a caller tell contention during startup initialization apart from contention
    /// during a later operation.
    /// </summary>
    public bool DuringInitialization { get; }

    public DatabaseBusyException(string message, Exception? innerException = null, bool duringInitialization = false)
        : base(message, innerException)
    {
        DuringInitialization = duringInitialization;
    }
}
