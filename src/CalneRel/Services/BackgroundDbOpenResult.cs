using SQLite;

namespace CalneRel.Services;

/// <summary>
/// Result of a validated-and-opened background database attempt.
///
/// <para><see cref="Connection"/> and <see cref="Key"/> are only populated by a successful
/// <see cref="BackgroundDatabaseOpener.OpenExistingAndInitializeAsync"/>.</para>
/// </summary>
public sealed record BackgroundDbOpenResult(
    BackgroundDbOpenStatus Status,
    SQLiteAsyncConnection? Connection,
    string? Key);
