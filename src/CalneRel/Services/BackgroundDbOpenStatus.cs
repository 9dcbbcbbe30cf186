namespace CalneRel.Services;

/// <summary>
/// Outcome of a <b>background</b> validation of the existing SQLCipher database.
///
/// <list type="bullet">
///   <item><see cref="Ready"/> - the stored key decrypts the database.</item>
///   <item><see cref="DatabaseMissing"/> - a valid key resolved but no database file exists.</item>
///   <item><see cref="KeyUnavailable"/> - no <c>MasterKey</c> is retrievable, or the
///         retrieved value is not a valid key.</item>
///   <item><see cref="WrongKey"/> - the stored key does not decrypt the file.</item>
///   <item><see cref="DriverUnsupported"/> - native SQLCipher failure.</item>
///   <item><see cref="Busy"/> - transient contention (<c>SQLITE_BUSY</c> / file lock).</item>
///   <item><see cref="OpenFailed"/> - some other open failure.</item>
/// </list>
/// </summary>
public enum BackgroundDbOpenStatus
{
    /// <summary>
    /// Ready is pinned to 0, so a default-initialised status reads as Ready; the other members
    /// follow in declaration order.
    /// </summary>
    Ready = 0,
    DatabaseMissing,
    KeyUnavailable,
    WrongKey,
    DriverUnsupported,
    Busy,
    OpenFailed,
}
